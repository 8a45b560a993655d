namespace IxvoRia.Api.Services;

/// <summary>
/// Результат распаковки FITS-архива — счётчики: ingested (принятые файлы),
/// skipped (пропущенные), errors (файлы с ошибкой).
/// </summary>
public sealed record UnpackArchiveResult(int Ingested, int Skipped, int Errors);
