/*
 * The shapes that the face-switch helper's results are read into: a probed video, a detected face
 * box (top-left corner, width and height in source pixels), one inspected frame with its faces,
 * and a region the user drew.
 */
namespace DravaFen.Infrastructure;

public sealed record VideoShape(int Width, int Height, int Frames, double Fps, double Duration);
public sealed record FaceChoice(int Index, double X, double Y, double Width, double Height);
public sealed record FaceInspection(string VideoHash, int Frame, int Width, int Height, IReadOnlyList<FaceChoice> Faces);
public sealed record FaceRegion(double X, double Y, double Width, double Height);
