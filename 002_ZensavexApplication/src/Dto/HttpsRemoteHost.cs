/*
 * Record pairing a host with one sample URL and a remote count.
 */
namespace Zensavex.Application.Dto;

public sealed record HttpsRemoteHost(string Host, string SampleUrl, int RemoteCount);
