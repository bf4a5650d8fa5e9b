/*
 * Stand-in for the unavailable RapidOCRSharpOnnx library: the model configuration the worker
 * builds. The language is not kept, because the dictionary beside the rec model decides it.
 */
using RapidOCRSharpOnnx.Utils;

namespace RapidOCRSharpOnnx.Configurations;

public enum LangRec { CH, JAPAN, KOREAN, TH, EslavPPOCRv5 }

public enum OCRVersion { PPOCRv5, PPOCRv6 }

public sealed class DetectorConfig
{
    public LimitType LimitType { get; set; }
    public int LimitSideLen { get; set; }
}

public sealed class OcrConfig
{
    public OcrConfig(string detModelPath, string recModelPath, LangRec lang, OCRVersion version)
    {
        DetModelPath = detModelPath;
        RecModelPath = recModelPath;
        Version = version;
    }

    public string DetModelPath { get; }
    public string RecModelPath { get; }
    public OCRVersion Version { get; }
    public DetectorConfig DetectorConfig { get; } = new();
}
