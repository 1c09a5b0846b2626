/*
 * Declares an image record pairing a file extension with raw bytes.
 */
using System.Text.Json;
using System.IO.Compression;
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed record StyleBackupImage(string Extension, byte[] Data);
