namespace ValsaLin
{
    /// <summary>Who carries out a confirmed task: Devin for code, H Computer Use for the rest.</summary>
    internal enum AgentExecutor { Devin, ComputerUse }
}
