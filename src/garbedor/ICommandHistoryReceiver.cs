/*
 * Declares a receiver that takes each command with its command context.
 */
namespace garbedor
{
    public interface ICommandHistoryReceiver
    {
        void Add(string cmd, ZHostCommandContext ctx);
    }
}
