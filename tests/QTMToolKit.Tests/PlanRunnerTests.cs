using System.IO;
using RALNOZA.QTMToolKit.PlanRunner;
using RALNOZA.QTMToolKit.Tools;
using Xunit;

public class PlanRunnerTests
{
    [Fact]
    public void RunsAPlanAndGoesOnPastAFailingStep()
    {
        string[] plan =
        {
            "# a short plan",
            "QTMTools.SetGlobalVariable\tName=RunnerVariable\tValue=a=b, c",
            "",
            "StringManipulation.CombineStrings\tString1=x\tString2=y",
            "NoSuchClass.Step\tA=1",
            "QTMTools.GetGlobalVariable",
        };
        StringWriter output = new StringWriter();
        int exitCode = Program.Run(typeof(QTMTools).Assembly, plan, output);
        string[] expected =
        {
            "QTMTools.SetGlobalVariable", "  returned True",
            "StringManipulation.CombineStrings", "  returned True", "  ResultString = x_y",
            "NoSuchClass.Step", "  FAILED: ArgumentException: No test named NoSuchClass.Step",
            "QTMTools.GetGlobalVariable", "  returned True", "  CurrentValue = a=b, c",
        };
        Assert.Equal(string.Join("\n", expected), output.ToString().Replace("\r", "").TrimEnd());
        Assert.Equal(1, exitCode);
    }
}
