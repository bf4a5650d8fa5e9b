/*
 * Stand-in for the unavailable RapidOCRSharpOnnx library: how the detector limits image sides.
 */
namespace RapidOCRSharpOnnx.Utils;

public enum LimitType { Max }
