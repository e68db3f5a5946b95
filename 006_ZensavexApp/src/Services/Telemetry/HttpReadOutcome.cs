/*
 * Declares the five outcomes a read of an HTTP response can end in.
 */
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.App.Services.Telemetry
{
    internal enum HttpReadOutcome { Ok, Malformed, TooLarge, Abandon, Silent }
}
