using System;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// Structured client/device key failure. HTTP handlers map this to a stable 409 so clients
/// can retry or report version/key mismatch without scraping the message.
/// </summary>
public sealed class ZensavexServerDeviceKeyException(string message) : Exception(message);
