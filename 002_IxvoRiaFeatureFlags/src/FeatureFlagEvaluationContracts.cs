namespace IxvoRia.FeatureFlags;

/// <summary>Wire envelope for `POST /api/feature-flags/evaluate`.</summary>
internal record EvaluateFlagRequest(string Name);

/// <summary>Wire envelope for `POST /api/feature-flags/evaluate` response.</summary>
internal record EvaluateFlagResponse(string Name, bool Enabled);

/// <summary>Wire envelope for `POST /api/feature-flags/evaluate-all` response.</summary>
internal record EvaluateAllFlagsResponse(Dictionary<string, bool> Flags);
