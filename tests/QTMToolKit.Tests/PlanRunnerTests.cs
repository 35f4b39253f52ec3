/*
 * Runs a short text plan through Program.Run against the toolkit assembly, then compares the
 * printed report and the saved log line by line. Each plan line is Class.Method followed by
 * tab-separated Name=Value arguments. Comment and blank lines produce no output. An unknown step
 * is reported as FAILED while later steps still run.
 */
using System.IO;
using System.Linq;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit.PlanRunner;
using RALNOZA.QTMToolKit.Tools;
using Xunit;

public class PlanRunnerTests
{
    [Fact]
    public void RunsAPlanAndGoesOnPastAFailingStepKeepingItsLog()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Cleared so that lines from earlier runs don't reach the saved log.
        DebugMessage.Clear("TPL");
        string[] plan =
        {
            "# a short plan",
            "QTMTools.SetGlobalVariable\tName=RunnerVariable\tValue=a=b, c",
            "",
            "StringManipulation.CombineStrings\tString1=x\tString2=y",
            "NoSuchClass.Step\tA=1",
            "QTMTools.GetGlobalVariable",
            "QTMTools.SaveTPLToFile\tfileName=plan\tfilePath=" + folder + "\taddCurrTimeToFileName=No",
        };
        StringWriter output = new StringWriter();
        // Argument values split at the first '=' only, so "a=b, c" is kept whole.
        // GetGlobalVariable has no Name argument yet reads RunnerVariable, so property values set
        // by an earlier step of the same class carry over.
        int exitCode = Program.Run(typeof(QTMTools).Assembly, plan, output);
        string[] expected =
        {
            "QTMTools.SetGlobalVariable", "  returned True",
            "StringManipulation.CombineStrings", "  returned True", "  ResultString = x_y",
            "NoSuchClass.Step", "  FAILED: ArgumentException: No test named NoSuchClass.Step",
            "QTMTools.GetGlobalVariable", "  returned True", "  CurrentValue = a=b, c",
            "QTMTools.SaveTPLToFile", "  returned True",
        };
        // Carriage returns are dropped so the comparison holds for either line ending.
        Assert.Equal(string.Join("\n", expected), output.ToString().Replace("\r", "").TrimEnd());
        // The saved log holds each line with its time, up to the step that saved it.
        string[] log = File.ReadAllLines(Path.Combine(folder, "plan")).Select(l => l.Substring("HH:mm:ss.fff ".Length)).ToArray();
        Directory.Delete(folder, true);
        Assert.Equal(expected.Take(expected.Length - 1), log);
        // Exit code 1 reflects the failed step even though the whole plan ran.
        Assert.Equal(1, exitCode);
    }
}
