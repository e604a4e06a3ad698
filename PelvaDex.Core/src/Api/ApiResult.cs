using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaDex.Core.Api;

/// <summary>Outcome of an API call: either data or a failure message.</summary>
public sealed class ApiResult<T>
{
    /// <summary>
    /// Construction goes only through Success and Failure, so IsSuccess always matches which fields
    /// are meaningful.
    /// </summary>
    private ApiResult(
        bool isSuccess,
        T? data,
        string message,
        int? httpCode,
        Exception? cause)
    {
        IsSuccess = isSuccess;
        Data = data;
        Message = message;
        HttpCode = httpCode;
        Cause = cause;
    }

    public bool IsSuccess { get; }
    public T? Data { get; }
    public string Message { get; }
    public int? HttpCode { get; }
    public Exception? Cause { get; }

    public static ApiResult<T> Success(T data) =>
        new(true, data, string.Empty, null, null);

    public static ApiResult<T> Failure(
        string message,
        int? httpCode = null,
        Exception? cause = null) =>
        new(false, default, message, httpCode, cause);
}

public static class JsonDefaults
{
    /// <summary>
    /// Lenient camelCase options: case-insensitive property names, numbers readable from
    /// strings, trailing commas and comments allowed; null fields are not written.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };
}

/// <summary>Ingest state tokens reported by the backend.</summary>
public static class IngestStates
{
    public const string Idle = "IDLE";
    public const string Processing = "PROCESSING";
    public const string Succeeded = "SUCCEEDED";
    public const string Failed = "FAILED";

    /// <summary>
    /// Only PROCESSING counts as running, compared by exact case; IDLE, SUCCEEDED, FAILED and null
    /// all return false.
    /// </summary>
    public static bool IsRunning(string? value) => value == Processing;
}
