/*
 * Serves OCR requests framed on standard input and answers each with one JSON line on standard
 * output. Each request is a length-prefixed profile string, a width and a height as 32-bit
 * integers, then width×height×4 BGRA bytes. Main keeps one engine and rebuilds it only when the
 * requested profile changes. Recognize converts each frame to BGR into a reused Mat, runs the
 * engine and filters the lines. A failure while loading the engine or recognizing a frame produces
 * an error reply and the loop goes on, while bad dimensions or a truncated frame end the process.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using OpenCvSharp;
using RapidOCRSharpOnnx;
using RapidOCRSharpOnnx.Configurations;
using RapidOCRSharpOnnx.Providers;
using RapidOCRSharpOnnx.Utils;
using Microsoft.ML.OnnxRuntime;

internal sealed record OcrReply(string Text, float Confidence, double? ElapsedMs, string? Error);

internal class Program
{
    private static void Main(string[] args)
    {
        using BinaryReader input = new(Console.OpenStandardInput(), Encoding.UTF8);
        using StreamWriter output = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        // Prevent native library console noise from corrupting the JSON frame.
        Console.SetOut(Console.Error);
        using Mat bgrFrame = new();
        RapidOCRSharp? engine = null;
        string? activeProfile = null;

        try
        {
            while (true)
            {
                string profile;
                try
                {
                    // A stream that ends before a new request begins is the normal way to stop.
                    profile = input.ReadString();
                }
                catch (EndOfStreamException)
                {
                    break;
                }

                int width = input.ReadInt32();
                int height = input.ReadInt32();
                // The long product avoids overflow, and the cap keeps byteCount within int:
                // 4096×4096 = 16,777,216 is accepted, giving 67,108,864 bytes, while 4097×4096 is
                // rejected.
                if (width <= 0 || height <= 0 || (long)width * height > 16_777_216)
                    throw new InvalidDataException("Invalid OCR frame dimensions.");

                int byteCount = width * height * 4;
                // The rented array may be longer than byteCount, so only its first byteCount bytes
                // are read and used.
                byte[] pixels = ArrayPool<byte>.Shared.Rent(byteCount);
                try
                {
                    // A short stream throws outside the per-frame catch, so the buffer is
                    // returned, the engine is disposed and the exception leaves Main.
                    input.BaseStream.ReadExactly(pixels.AsSpan(0, byteCount));
                    try
                    {
                        // Any unrecognised profile falls back to the tiny models.
                        string requestedProfile = profile is "jpn" or "kor" or "tha" or "rus" ? profile : "tiny";
                        if (requestedProfile != activeProfile)
                        {
                            // The new engine is built before the old one is disposed, so a failed
                            // load leaves the previous engine and profile in place and the next
                            // request retries the load.
                            RapidOCRSharp replacement = CreateEngine(requestedProfile);
                            engine?.Dispose();
                            engine = replacement;
                            activeProfile = requestedProfile;
                        }

                        // The timing covers recognition only, not any engine reload.
                        long started = Stopwatch.GetTimestamp();
                        (string text, float confidence) = Recognize(engine, bgrFrame, pixels, width, height);
                        double elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                        output.WriteLine(JsonSerializer.Serialize(new OcrReply(text, confidence, elapsedMs, null)));
                    }
                    catch (Exception exc)
                    {
                        Console.Error.WriteLine(exc);
                        output.WriteLine(JsonSerializer.Serialize(new OcrReply("", 0f, null, exc.GetBaseException().Message)));
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(pixels);
                }
            }
        }
        finally
        {
            engine?.Dispose();
        }
    }

    internal static RapidOCRSharp CreateEngine(string profile)
    {
        string modelDir = Path.Combine(AppContext.BaseDirectory, "Models");
        (string recModel, LangRec lang, OCRVersion version) = profile switch
        {
            "jpn" => ("ch_PP-OCRv5_rec_mobile.onnx", LangRec.JAPAN, OCRVersion.PPOCRv5),
            "kor" => ("korean_PP-OCRv5_rec_mobile.onnx", LangRec.KOREAN, OCRVersion.PPOCRv5),
            "tha" => ("th_PP-OCRv5_rec_mobile.onnx", LangRec.TH, OCRVersion.PPOCRv5),
            "rus" => ("eslav_PP-OCRv5_rec_mobile.onnx", LangRec.EslavPPOCRv5, OCRVersion.PPOCRv5),
            _ => ("PP-OCRv6_rec_tiny.onnx", LangRec.CH, OCRVersion.PPOCRv6),
        };
        // The tiny recogniser pairs with its own tiny detector, and every v5 profile shares the
        // same v5 detector.
        string detModel = version == OCRVersion.PPOCRv6 ? "PP-OCRv6_det_tiny.onnx" : "ch_PP-OCRv5_det_mobile.onnx";
        OcrConfig config = new(Path.Combine(modelDir, detModel), Path.Combine(modelDir, recModel), lang, version);
        // The longer image side is limited to 1600 for detection.
        config.DetectorConfig.LimitType = LimitType.Max;
        config.DetectorConfig.LimitSideLen = 1600;
        using SessionOptions detectorSession = CreateSessionOptions();
        using SessionOptions recognizerSession = CreateSessionOptions();
        return new RapidOCRSharp(new ExecutionProviderCPU(config, detectorSession, null, recognizerSession));
    }

    internal static SessionOptions CreateSessionOptions()
    {
        // One quarter of the cores, kept between 1 and 4: 8 cores give 2, 2 cores give 1, and 32
        // cores give 4.
        SessionOptions options = new()
        {
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 4, 1, 4),
            InterOpNumThreads = 1
        };
        // Bounded CPU spinning reduces wake-up latency without occupying idle cores indefinitely.
        options.AddSessionConfigEntry("session.intra_op.spin_duration_us", "1000");
        options.AddSessionConfigEntry("session.intra_op.spin_backoff_max", "8");
        return options;
    }

    internal static (string Text, float Confidence) Recognize(
        RapidOCRSharp engine, Mat bgrFrame, byte[] pixels, int width, int height)
    {
        unsafe
        {
            // The array is pinned so the BGRA Mat can wrap it in place, and that Mat must be gone
            // before the fixed block ends.
            fixed (byte* p = pixels)
            {
                using Mat bgraFrame = Mat.FromPixelData(height, width, MatType.CV_8UC4, (IntPtr)p);
                Cv2.CvtColor(bgraFrame, bgrFrame, ColorConversionCodes.BGRA2BGR);
            }

            // Lines are kept only when the text is not blank and the score is finite and at least
            // 0.45, and a null result gives null.
            var recognized = engine.RecognizeText(bgrFrame).RecResult?.Data
                .Where(line => !string.IsNullOrWhiteSpace(line.Label)
                                && float.IsFinite(line.Score)
                                && line.Score >= 0.45f)
                .ToArray();
            // Both a null result and an empty one give empty text with zero confidence.
            if (recognized is not { Length: > 0 })
                return ("", 0f);

            string text = string.Join('\n', recognized.Select(line => line.Label.Trim()));
            // Scores above 1 count as 0.75, so scores of 0.9 and 1.2 average to 0.825.
            float confidence = recognized.Average(line => line.Score is <= 1f and var score ? score : 0.75f);
            return (text, confidence);
        }
    }
}
