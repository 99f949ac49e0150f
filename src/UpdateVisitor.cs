/*
 * VisitComputer traverses the computer's hardware. Each hardware node calls Update, then passes
 * the visitor to its sub-hardware so nested nodes refresh too. Sensors and parameters are ignored.
 */
using LibreHardwareMonitor.Hardware;

namespace KelvinPro;

/// <summary>Refreshes every hardware node and sub-node.</summary>
internal class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer)
    {
        computer.Traverse(this);
    }

    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (var sub in hardware.SubHardware)
            sub.Accept(this);
    }

    public void VisitSensor(ISensor sensor) { }

    public void VisitParameter(IParameter parameter) { }
}
