namespace BrataTra.Shared;

/// <summary>
/// One annotation message with compact single-letter keys.
/// </summary>
public record AnnotationMsg(
    string K,
    int U,
    string? Sid = null,
    string? C = null,
    List<float>? Pts = null,
    float? W = null);
