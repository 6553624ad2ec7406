/*
 * Builds a small ONNX model byte by byte in protobuf form and writes it to AiModels.ModelPath
 * inside a temporary app-data folder. The model averages the three colour channels, so the bright
 * centre square reads as subject and the dark surround as background. The tests then check that
 * background removal and background blur follow that mask, and that without the file both effects
 * leave the pixels as they were.
 */
using System.Text;

namespace MotionStudio.Tests;

/// <summary>The AI effects through AiModels.Mask, with a tiny ONNX model the test writes itself.</summary>
[Collection("AppData")]
public class AiFxTests
{
    // A dark 40×40 layer with a bright 20×20 subject in the middle.
    static readonly byte[] Portrait = Img.Make(40, 40, (x, y) => x >= 10 && x < 30 && y >= 10 && y < 30 ? 0xF0F0F0 : 0x202020);

    // ---- a hand-encoded ONNX model: ReduceMean over the colour channels, so bright pixels read as the subject ----
    static byte[] Varint(ulong v)
    {
        // Protobuf base-128 varint: seven bits per byte, low bits first, with the high bit set on
        // every byte except the last; 300 becomes 0xAC 0x02.
        var b = new List<byte>();
        do { byte x = (byte)(v & 0x7F); v >>= 7; b.Add(v != 0 ? (byte)(x | 0x80) : x); } while (v != 0);
        return b.ToArray();
    }
    /// <summary>
    /// A varint field: the tag is the field number shifted left three, wire type 0.
    /// </summary>
    static byte[] Num(int field, ulong v) => [.. Varint((ulong)field << 3), .. Varint(v)];
    static byte[] Msg(int field, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        // A length-delimited field (wire type 2): tag, byte length of the joined parts, then the
        // parts, so messages nest by calling Msg inside Msg.
        return [.. Varint((ulong)field << 3 | 2), .. Varint((ulong)body.Length), .. body];
    }
    static byte[] Str(int field, string s) => Msg(field, Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// An ONNX value info: the name, then a tensor type with element type 1 and one dim_value per
    /// given dimension.
    /// </summary>
    static byte[] Tensor(int field, string name, params ulong[] dims) =>
        Msg(field, Str(1, name), Msg(2, Msg(1, Num(1, 1), Msg(2, dims.Select(d => Msg(1, Num(1, d))).ToArray()))));

    static void WriteModel()
    {
        // One ReduceMean node from input to mask, whose axes attribute (type 7, a list of ints)
        // holds only axis 1, the channel axis of the 1×3×320×320 input.
        var node = Msg(1, Str(1, "input"), Str(2, "mask"), Str(4, "ReduceMean"), Msg(5, Str(1, "axes"), Num(8, 1), Num(20, 7)));
        var graph = Msg(7, node, Str(2, "g"), Tensor(11, "input", 1, 3, 320, 320), Tensor(12, "mask", 1, 1, 320, 320));
        byte[] model = [.. Num(1, 8), .. Msg(8, Num(2, 13)), .. graph, .. Str(6, new string(' ', 1_100_000))];   // padded past the 1 MB check
        Directory.CreateDirectory(Path.GetDirectoryName(AiModels.ModelPath)!);
        File.WriteAllBytes(AiModels.ModelPath, model);
    }

    [Fact]
    public void WithTheModelTheBackgroundIsRemovedOrBlurredAndTheSubjectStays()
    {
        using var data = new TempAppData();
        WriteModel();
        Assert.True(AiModels.Installed);

        var removed = Img.Run(Portrait, 40, 40, Img.Fx(EffectType.AiRemoveBackground));
        Assert.Equal(0, Img.At(removed, 40, 2, 2).A);
        Assert.Equal(Img.At(Portrait, 40, 20, 20), Img.At(removed, 40, 20, 20));
        var inverted = Img.Run(Portrait, 40, 40, Img.Fx(EffectType.AiRemoveBackground, ("Invert", 1)));
        Assert.Equal(0, Img.At(inverted, 40, 20, 20).A);
        Assert.Equal(255, Img.At(inverted, 40, 2, 2).A);

        var blurred = Img.Run(Portrait, 40, 40, Img.Fx(EffectType.AiBackgroundBlur, ("Blur", 10)));
        Assert.Equal(Img.At(Portrait, 40, 20, 20), Img.At(blurred, 40, 20, 20));
        Assert.True(Img.At(blurred, 40, 7, 20).R > 0x30);               // the background next to the subject softens
    }

    [Theory]
    [InlineData(EffectType.AiRemoveBackground)]
    [InlineData(EffectType.AiBackgroundBlur)]
    public void WithoutTheModelTheLayerIsLeftAsItIs(EffectType type)
    {
        using var data = new TempAppData();
        // A fresh temporary app-data folder has no model file, so Installed is false.
        Assert.False(AiModels.Installed);
        Assert.Equal(Portrait, Img.Run(Portrait, 40, 40, Img.Fx(type)));
    }
}
