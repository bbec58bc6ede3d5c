using System.Windows.Controls;

namespace PririRo.Contracts
{
    /// <summary>
    /// A tool that a signed plugin DLL adds to the sidebar. The host creates every concrete
    /// implementation with its parameterless constructor and shows the view it returns.
    /// </summary>
    public interface IToolPlugin
    {
        string Name { get; }
        string Description { get; }
        string Version { get; }
        UserControl GetView(object? context);
    }
}
