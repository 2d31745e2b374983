using QRCoder;

namespace _dormeNo
{
    /// <summary>
    /// A QR code's module grid, quiet zone included. True is a dark module.
    /// </summary>
    internal sealed class QrCode
    {
        public int Size;
        public bool[,] Modules;

        public static QrCode Encode(string text)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                QrCode code = new QrCode();
                code.Size = data.ModuleMatrix.Count;
                code.Modules = new bool[code.Size, code.Size];
                for (int y = 0; y < code.Size; y++)
                    for (int x = 0; x < code.Size; x++)
                        code.Modules[x, y] = data.ModuleMatrix[y][x];
                return code;
            }
        }
    }
}
