namespace BelsaRel.Core;

// The capture delay, which the menu and the remembered setting both stored by their
// index into a list that could change underneath them.
public static class CaptureTimer
{
    public static readonly int[] Choices = [0, 3, 5, 10];

    /// <summary>
    /// Any stored value not in Choices, such as 7, falls back to 0.
    /// </summary>
    public static int Seconds(int stored) => Choices.Contains(stored) ? stored : Choices[0];
}
