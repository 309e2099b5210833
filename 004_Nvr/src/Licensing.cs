/*
 * Immutable records for licensing data and for the request and response messages about licenses;
 * each message record carries a Type string, and the file holds no logic.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nvr;

public sealed record LicensePayload(
    string Serial,
    string SystemId,
    int Cameras,
    string IssuedTo,
    DateTime IssuedUtc,
    string? Notes);

public sealed record LicenseInfo(
    string Serial,
    int Cameras,
    string? IssuedTo,
    DateTime? IssuedUtc,
    DateTime? InstalledUtc,
    bool BuiltIn);

/// <summary>
/// Type defaults to "getLicenses", so this request can be built with no arguments.
/// </summary>
public sealed record GetLicensesRequest(string Type = "getLicenses");

public sealed record LicensesMessage(
    string Type,
    string SystemId,
    List<LicenseInfo> Licenses,
    int CamerasAllowed,
    int CamerasConfigured,
    DateTime? InstalledUtc,
    string Version,
    string? Problem);

/// <summary>
/// Unlike GetLicensesRequest, Type has no default here, so each caller must supply it.
/// </summary>
public sealed record InstallLicenseRequest(string Type, string Text);

public sealed record RemoveLicenseRequest(string Type, string Serial);
