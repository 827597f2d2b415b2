namespace BelsaRel.Core;

/// <summary>Temporisation de prise de vue : une liste fermée de délais.</summary>
public static class CaptureTimer
{
    /// <summary>
    /// Seconds turns any stored value outside this list into 0.
    /// </summary>
    public static readonly int[] Choices = { 0, 3, 5, 10 };

    /// <summary>Valeur active pour une préférence lue. Toute valeur hors de la liste donne 0.</summary>
    public static int Seconds(int stored) => Choices.Contains(stored) ? stored : 0;
}
