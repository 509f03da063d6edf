/*
 * Maps one row of the SQLite LessonProgress table. The row has an auto-incremented Id and belongs
 * to one user, track and lesson. Both dates are kept as nullable strings rather than DateTime
 * values.
 */
using SQLite;

namespace AFOQTTBASPrep.Models;

[Table("LessonProgress")]
public sealed class LessonProgressEntity
{
    [PrimaryKey, AutoIncrement]
    [Column("Id")]
    public int Id { get; set; }

    [Column("UserId")]
    public string UserId { get; set; } = string.Empty;

    [Column("TrackId")]
    public string TrackId { get; set; } = string.Empty;

    [Column("LessonId")]
    public string LessonId { get; set; } = string.Empty;

    [Column("IsCompleted")]
    public bool IsCompleted { get; set; }

    [Column("CompletedDate")]
    public string? CompletedDate { get; set; }

    [Column("LastViewedDate")]
    public string? LastViewedDate { get; set; }
}
