/*
 * Defines an immutable record that carries a user's name, a numeric expiry value and an
 * administrator flag.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace VideoWorkbench;

/// <summary>
/// Two instances compare equal when all three values match.
/// </summary>
public sealed record AccountUser(string Username, long ExpiresAt, bool Administrator);
