/*
 * Immutable recommendation: title, body text and a tone string.
 */
namespace SafeSweep.Models;

public sealed record Recommendation(string Title, string Body, string Tone);
