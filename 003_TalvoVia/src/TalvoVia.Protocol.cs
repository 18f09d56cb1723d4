/*
 * Records that carry bridge requests, replies and endpoint details, plus log, capture, scenario
 * and runtime snapshot payloads, with defaults applied when arguments are omitted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalvoVia;

public sealed record StudioLogRequest(int Limit = 100);

/// <summary>
/// Parameters stays an unparsed JsonElement and may be null, and ProtocolVersion falls back to 1
/// when omitted.
/// </summary>
public sealed record StudioBridgeRequest(
    string Id,
    string Method,
    JsonElement? Parameters,
    string? Token,
    int ProtocolVersion = 1);

/// <summary>
/// Only Success and ProtocolVersion are non-nullable.
/// </summary>
public sealed record StudioBridgeResponse(
    string? Id,
    bool Success,
    object? Data,
    string? ErrorCode,
    string? Message,
    int ProtocolVersion);

public sealed record StudioBridgeEndpoint(
    string PipeName,
    string SessionToken,
    int ProcessId,
    int ProtocolVersion,
    StudioCapability Capabilities,
    string ProjectRoot);

/// <summary>
/// A caller giving only instance ids and an output path gets Padding 8 and Scale 1.
/// </summary>
public sealed record StudioCaptureRequest(
    IReadOnlyList<string> InstanceIds,
    string OutputPath,
    int Padding = 8,
    float Scale = 1f);

public sealed record StudioScenarioRequest(string Name, int Seed = 1100);

public sealed record StudioRuntimeSnapshot(
    string Scenario,
    string ActiveRoom,
    IReadOnlyDictionary<string, double> Metrics,
    DateTimeOffset CapturedAtUtc);
