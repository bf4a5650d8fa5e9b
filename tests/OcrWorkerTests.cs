/*
 * Tests of the OCR worker as its users run it: the built worker is started as a process, request
 * frames are written on its standard input with BinaryWriter and its JSON replies are read back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using OpenCvSharp;
using Xunit;

public class OcrWorkerTests
{
    private sealed record Reply(string Text, float Confidence, double? ElapsedMs, string? Error);

    // The worker is built by the project reference into the matching folder under src/bin.
    private static readonly string WorkerDir = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/");

    private static byte[] Header(string profile, int width, int height)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write(profile);
        writer.Write(width);
        writer.Write(height);
        writer.Flush();
        return stream.ToArray();
    }

    // One request: a white BGRA frame with the text drawn in black, or a blank one without text.
    private static byte[] Frame(string profile, string? text = null, int width = 400, int height = 100)
    {
        using Mat image = new(height, width, MatType.CV_8UC4, Scalar.All(255));
        if (text != null)
            Cv2.PutText(image, text, new Point(20, 65), HersheyFonts.HersheySimplex, 1.5, new Scalar(0, 0, 0, 255), 3);
        return [.. Header(profile, width, height), .. image.AsSpan<byte>()];
    }

    private static (int ExitCode, Reply[] Replies) Run(byte[] input, string? workerDir = null)
    {
        ProcessStartInfo start = new("dotnet", Path.Combine(workerDir ?? WorkerDir, "OcrWorker.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using Process process = Process.Start(start)!;
        process.StandardInput.BaseStream.Write(input);
        process.StandardInput.Close();
        string[] lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        return (process.ExitCode, lines.Select(line => JsonSerializer.Deserialize<Reply>(line)!).ToArray());
    }

    private static void AssertText(Reply reply)
    {
        Assert.Null(reply.Error);
        Assert.Equal("HELLO 42", reply.Text);
        Assert.InRange(reply.Confidence, 0.45f, 1f);
    }

    [Fact]
    public void PrintedTextIsReadForEachRequest()
    {
        (int exitCode, Reply[] replies) = Run([.. Frame("tiny", "HELLO 42"), .. Frame("tiny", "HELLO 42")]);

        Assert.Equal(0, exitCode);
        Assert.Equal(2, replies.Length);
        Assert.All(replies, AssertText);
        Assert.All(replies, reply => Assert.True(reply.ElapsedMs > 0));
    }

    [Fact]
    public void EveryProfileAndAnUnknownOneAnswer()
    {
        string[] profiles = ["jpn", "kor", "tha", "rus", "xyz"];
        (_, Reply[] replies) = Run(profiles.SelectMany(profile => Frame(profile, "HELLO 42")).ToArray());

        Assert.Equal(profiles.Length, replies.Length);
        Assert.All(replies, AssertText);
    }

    [Fact]
    public void FailedLoadGivesErrorReplyAndKeepsOldEngine()
    {
        // A hard-linked copy of the output folder, so removing one model leaves the build intact.
        string copy = WorkerDir.TrimEnd('/') + "-missing-model";
        if (Directory.Exists(copy))
            Directory.Delete(copy, true);
        Process.Start("cp", ["-al", WorkerDir, copy]).WaitForExit();
        File.Delete(Path.Combine(copy, "Models", "korean_PP-OCRv5_rec_mobile.onnx"));

        (int exitCode, Reply[] replies) = Run([.. Frame("tiny", "HELLO 42"), .. Frame("kor", "HELLO 42"), .. Frame("tiny", "HELLO 42")], copy);

        Assert.Equal(0, exitCode);
        Assert.Equal(3, replies.Length);
        Assert.NotNull(replies[1].Error);
        Assert.Equal(("", 0f), (replies[1].Text, replies[1].Confidence));
        AssertText(replies[2]);
    }

    [Fact]
    public void BadFramesEndTheProcessAndEmptyInputEndsItCleanly()
    {
        // Dimensions are checked before any pixel is read, so a header alone is enough.
        Assert.NotEqual(0, Run(Header("tiny", 0, 10)).ExitCode);
        Assert.NotEqual(0, Run(Header("tiny", 4097, 4096)).ExitCode);
        Assert.NotEqual(0, Run(Frame("tiny")[..^1]).ExitCode);
        (int exitCode, Reply[] replies) = Run([]);
        Assert.Equal(0, exitCode);
        Assert.Empty(replies);
    }

    [Fact]
    public void BlankFrameGivesEmptyText()
    {
        Reply reply = Assert.Single(Run(Frame("tiny")).Replies);
        Assert.Equal(("", 0f, null), (reply.Text, reply.Confidence, reply.Error));
    }
}
