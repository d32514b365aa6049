/*
 * Contract for posting an action to a dispatcher, with no completion signal returned.
 */
namespace AvayaOneXAgentProxy;

public interface IStaDispatcher
{
    void Post(Action action);
}
