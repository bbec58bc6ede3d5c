/*
 * Exposes the payroll screen as a tool plugin; each GetView call builds a fresh PayrollControl and
 * ignores the context.
 */
using System.Windows.Controls;
using PririRo.Contracts;

namespace PririRo.Tools;

public class PayrollPlugin : IToolPlugin
{
    public string Name => "Payroll Manager";
    public string Description => "Run calculations, review statements, and authorize salary payments.";
    public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

    public UserControl GetView(object? context)
    {
        return new PayrollControl();
    }
}
