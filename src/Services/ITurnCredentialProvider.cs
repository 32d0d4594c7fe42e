using System.Collections.Generic;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>
/// Provides ICE servers (STUN/TURN) for WebRTC connections.
/// </summary>
public interface ITurnCredentialProvider
{
    /// <summary>
    /// Returns the ICE server URLs for WebRTC ICE gathering,
    /// e.g. ["stun:stun.l.google.com:19302", "turn:relay.example.com:3478?transport=udp"].
    /// </summary>
    IReadOnlyList<string> GetIceServerStrings();
}
