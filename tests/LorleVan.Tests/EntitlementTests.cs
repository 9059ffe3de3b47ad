using System.Security.Cryptography;
using System.Text;
using LorleVan.Core.Hosting;
using LorleVan.Shared.Entitlement;
using Newtonsoft.Json;

namespace LorleVan.Tests;

/// <summary>The offline entitlement rules and the gate, with keys of the test's own for a verifier it builds.</summary>
[Collection("global")]
public class EntitlementTests
{
    private const string Kid = "test-kid";
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly EntitlementTokenVerifier _verifier;

    public EntitlementTests()
    {
        var q = _key.ExportParameters(false).Q;
        _verifier = new EntitlementTokenVerifier(new Dictionary<string, (string x, string y)> { [Kid] = (Base64Url.Encode(q.X), Base64Url.Encode(q.Y)) });
        UserSettingsStore.Current = new InMemoryUserSettingsStore();
    }

    private static string Sign(ECDsa key, string kid, object payload)
    {
        string Part(object o) => Base64Url.Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)));
        var signingInput = Part(new { alg = "ES256", kid }) + "." + Part(payload);
        return signingInput + "." + Base64Url.Encode(key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256));
    }

    private string Token(string email = "a@b.c", int daysOld = 1, int expiresInDays = 30) => Sign(_key, Kid, new
    {
        sub = "user-1", email, iat = Now.AddDays(-daysOld).ToUnixTimeSeconds(),
        features = new Dictionary<string, long> { ["AIClashAssistant"] = Now.AddDays(expiresInDays).ToUnixTimeSeconds() }
    });

    private EntitlementDecision Validate(string token) =>
        EntitlementOfflineValidator.Validate(token, _verifier, "A@B.C", "AIClashAssistant", Now, TimeSpan.FromDays(14), new EntitlementStore());

    [Fact]
    public void Offline_rules_accept_only_a_current_token_signed_by_a_pinned_key()
    {
        var ok = Validate(Token());
        Assert.True(ok.Allowed);
        Assert.Equal("user-1", ok.Subject);

        Assert.Equal(EntitlementBlockReason.NeverValidated, Validate(null).Reason);
        var parts = Token().Split('.');
        var tampered = parts[0] + "." + Base64Url.Encode(Encoding.UTF8.GetBytes("{\"sub\":\"x\",\"iat\":1}")) + "." + parts[2];
        Assert.Equal(EntitlementBlockReason.SignatureInvalid, Validate(tampered).Reason);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(EntitlementBlockReason.SignatureInvalid, Validate(Sign(foreign, Kid, new { iat = Now.ToUnixTimeSeconds() })).Reason);
        Assert.Equal(EntitlementBlockReason.IdentityMismatch, Validate(Token(email: "x@y.z")).Reason);
        Assert.Equal(EntitlementBlockReason.StalenessExceeded, Validate(Token(daysOld: 15)).Reason);
        Assert.Equal(EntitlementBlockReason.SubscriptionExpired, Validate(Token(expiresInDays: -1)).Reason);

        // The product's pinned keys refuse a token this test signed, whatever key id it names.
        var pinned = new EntitlementTokenVerifier(EntitlementKeys.PublicKeysByKid);
        Assert.False(pinned.VerifySignature(Sign(_key, "ent-prod-v2", new { iat = Now.ToUnixTimeSeconds() })));
    }

    [Fact]
    public async Task Gate_trusts_the_server_first_and_falls_back_to_the_stored_token()
    {
        var store = new EntitlementStore();
        var online = new OnlineCheckResult { Outcome = EntitlementOutcome.Valid, EntitlementToken = Token() };
        var gate = new EntitlementGate(_ => Task.FromResult(online), _verifier, store, new Identity(), () => Now, TimeSpan.FromDays(14));

        Assert.False((await gate.EvaluateAsync("AIClashAssistant")).IsOffline);
        Assert.Equal(online.EntitlementToken, store.LoadToken());

        online = new OnlineCheckResult { Outcome = EntitlementOutcome.Unreachable };
        var offline = await gate.EvaluateAsync("AIClashAssistant");
        Assert.True(offline.Allowed && offline.IsOffline);

        online = new OnlineCheckResult { Outcome = EntitlementOutcome.Denied, Message = "No plan" };
        Assert.Equal(EntitlementBlockReason.ServerDenied, (await gate.EvaluateAsync("AIClashAssistant")).Reason);
        Assert.Null(store.LoadToken());
        online = new OnlineCheckResult { Outcome = EntitlementOutcome.Unreachable };
        Assert.Equal(EntitlementBlockReason.NeverValidated, (await gate.EvaluateAsync("AIClashAssistant")).Reason);
    }

    private sealed class Identity : IStoredIdentity
    {
        public string Email => "a@b.c";
    }
}
