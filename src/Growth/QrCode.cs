using QRCoder;

namespace RalveMex.Growth;

/// 二维码的模块矩阵（不含留白），[x, y] 为 true 是深色。只是 QRCoder 的一层薄壳，纠错等级 M。
public sealed class QrCode
{
    // QRCoder 的矩阵四边各带 4 个模块的留白，这里不要：留白由 QrImage 自己画。
    const int Border = 4;
    readonly QRCodeData _data;

    QrCode(QRCodeData data) => _data = data;

    /// 编不了（太长之类）返回 null。
    public static QrCode? Encode(string text)
    {
        try { return new QrCode(QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M)); }
        catch { return null; }
    }

    public int Size => _data.ModuleMatrix.Count - Border * 2;

    public bool this[int x, int y] => _data.ModuleMatrix[y + Border][x + Border];
}
