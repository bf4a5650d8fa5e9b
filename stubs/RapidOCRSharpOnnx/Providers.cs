/*
 * Stand-in for the unavailable RapidOCRSharpOnnx library: loads the configured models into a
 * RapidOcrNet engine on the CPU and picks the detection options that match the model version.
 */
using System;
using System.IO;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;
using RapidOCRSharpOnnx.Configurations;
using RapidOCRSharpOnnx.Utils;

namespace RapidOCRSharpOnnx.Providers;

public sealed class ExecutionProviderCPU
{
    public ExecutionProviderCPU(OcrConfig config, SessionOptions detector, SessionOptions? classifier, SessionOptions recognizer)
    {
        bool v6 = config.Version == OCRVersion.PPOCRv6;
        // The package's own classifier fills the set; it runs only when a classifier session is given.
        RapidOcrModelSet models = (v6 ? RapidOcrModelSet.PPOCRv6Tiny : RapidOcrModelSet.PPOCRv5Latin) with
        {
            DetModelPath = config.DetModelPath,
            RecModelPath = config.RecModelPath,
            KeysPath = Path.ChangeExtension(config.RecModelPath, ".txt"),
        };
        // The package names its classifier relative to the working directory; beside the program it is
        // found from any directory.
        models = models with { ClsModelPath = Path.Combine(AppContext.BaseDirectory, models.ClsModelPath) };
        // The models load here, so a missing one throws before the caller disposes its sessions.
        // RapidOcrNet takes one session setting for all models, so the detector's serves.
        Ocr.InitModels(models, detector);
        RapidOcrOptions options = v6 ? RapidOcrOptions.PPOCRv6 : RapidOcrOptions.Default;
        Options = options with
        {
            ImgResize = config.DetectorConfig.LimitType == LimitType.Max ? config.DetectorConfig.LimitSideLen : 0,
            DoAngle = classifier != null,
        };
    }

    internal RapidOcr Ocr { get; } = new();
    internal RapidOcrOptions Options { get; }
}
