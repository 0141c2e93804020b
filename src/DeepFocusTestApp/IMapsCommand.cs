/*
 * Adds no members to ICommand; it only gives these commands a shared type.
 */
using System.Windows.Input;

namespace Maps.Plugins.Interfaces
{
    public interface IMapsCommand : ICommand
    {
    }
}
