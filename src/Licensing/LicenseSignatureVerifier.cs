/*
 * Reads the string property "payload" from the root of a token's JSON and returns it. The result
 * is false for malformed JSON, a non-object root, a missing or non-string payload (those throw and
 * are caught) or an empty payload.
 */
using System.Text.Json;

namespace TelneVan.Licensing;

internal static class LicenseSignatureVerifier
{
    public static bool TryExtractPayload(string tokenJson, out string payloadJson)
    {
        payloadJson = "";
        try
        {
            using var doc = JsonDocument.Parse(tokenJson);
            if (!doc.RootElement.TryGetProperty("payload", out var p))
                return false;
            payloadJson = p.GetString() ?? "";
            return payloadJson.Length > 0;
        }
        catch
        {
            payloadJson = "";
            return false;
        }
    }
}
