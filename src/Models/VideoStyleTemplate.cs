/*
 * Immutable style template: identifier, name, description and image URL, each defaulting to empty.
 */
namespace CyteVel.Models;

public sealed class VideoStyleTemplate
{
    public string StyleId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string ImageUrl { get; init; } = string.Empty;
}
