using System.Windows.Controls;
using PririRo.Contracts;

namespace PririRo.Tools;

public class PaymentSandboxPlugin : IToolPlugin
{
    public string Name => "Payment Sandbox";
    public string Description => "Switch provider mode, check the virtual account and wallet, resolve account names, and send test transfers.";
    public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

    /// <summary>
    /// The context is ignored. Each call returns a new control, which loads its data when shown.
    /// </summary>
    public UserControl GetView(object? context)
    {
        return new PaymentSandboxControl();
    }
}
