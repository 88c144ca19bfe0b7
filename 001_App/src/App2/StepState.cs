namespace App2
{
    /// <summary>How the user left a wizard step; the default is a step not yet visited.</summary>
    internal enum StepState { NotVisited, Completed, Skipped }
}
