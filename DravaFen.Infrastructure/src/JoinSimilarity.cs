/*
 * Carries one comparison's result: a compatibility flag, a difference and a correlation.
 */
using System.IO.Compression;
using System.Text.Json;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed record JoinSimilarity(bool Compatible, double Difference, double Correlation);
