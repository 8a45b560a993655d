/*
 * Records, for a pair of telescopes, which calibration frame kinds they share: dark, bias and
 * flat, each turned on separately.
 */
namespace IxvoRia.Api.Models;

public class TelescopeCalibrationShare
{
    public Guid Id { get; set; }
    public Guid TelescopeAId { get; set; }
    public Guid TelescopeBId { get; set; }
    public bool ShareDark { get; set; }
    public bool ShareBias { get; set; }
    public bool ShareFlat { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Telescope? TelescopeA { get; set; }
    public Telescope? TelescopeB { get; set; }

    /// <summary>
    /// True when at least one of the three share flags is set.
    /// </summary>
    public bool HasAnyShare => ShareDark || ShareBias || ShareFlat;
}
