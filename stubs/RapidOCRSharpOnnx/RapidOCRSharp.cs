/*
 * Stand-in for the unavailable RapidOCRSharpOnnx library: runs a BGR frame through the loaded
 * RapidOcrNet engine and gives each detected line its text and mean character score.
 */
using System;
using System.Linq;
using OpenCvSharp;
using RapidOCRSharpOnnx.Providers;
using SkiaSharp;

namespace RapidOCRSharpOnnx;

public sealed record RecognizedLine(string Label, float Score);

public sealed record RecognizedLines(RecognizedLine[] Data);

public sealed record RecognitionResult(RecognizedLines? RecResult);

public sealed class RapidOCRSharp(ExecutionProviderCPU provider) : IDisposable
{
    public RecognitionResult RecognizeText(Mat bgr)
    {
        // RapidOcrNet reads SkiaSharp bitmaps, and a BMP carries the BGR pixels unchanged.
        using SKBitmap bitmap = SKBitmap.Decode(bgr.ToBytes(".bmp"));
        RecognizedLine[] lines = provider.Ocr.Detect(bitmap, provider.Options).TextBlocks
            .Select(block => new RecognizedLine(block.Text, block.CharScores is { Length: > 0 } scores ? scores.Average() : 0f))
            .ToArray();
        return new(new(lines));
    }

    public void Dispose() => provider.Ocr.Dispose();
}
