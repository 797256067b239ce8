namespace LuckyCharm;

// What the app needs to know about the backend.
public record ServiceConfig(string firebaseAPIKey, string apiBase, string website, string? licensePublicKey = null);
