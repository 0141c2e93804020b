/*
 * Adds no members to IMapsCommand; it only tags a kind of command.
 */
namespace Maps.Plugins.Interfaces
{
    public interface IMapsAsyncCommand : IMapsCommand
    {
    }
}
