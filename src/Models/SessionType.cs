namespace Taldeno.Models
{
    /// <summary>
    /// What a session is for; Session maps the server's type strings onto these.
    /// </summary>
    public enum SessionType
    {
        Lesson,
        SkillTest,
        SkillPractice,
        Shortcut,
        GlobalPractice,
        PlacementTest
    }
}
