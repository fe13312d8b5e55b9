/*
 * Stamps a fixed black-and-white arrow bitmap into a BGRA8 frame buffer in place, with the arrow's
 * tip at the given x and y. Each glyph cell becomes a square block of pixels whose size grows with
 * frame height. Pixels that fall outside the frame are skipped, so an arrow near an edge is
 * clipped rather than wrapped.
 */
namespace BelroTia.Recording
{
    /// <summary>
    /// Burns a mouse-pointer arrow into a captured frame, for captures that
    /// do not include the system cursor. Pixels are BGRA8.
    /// </summary>
    internal static class CursorOverlay
    {
        // 18 rows × 12 columns, drawn at a resolution-scaled pixel size.
        private static readonly string[] Arrow =
        {
            "B...........",
            "BB..........",
            "BWB.........",
            "BWWB........",
            "BWWWB.......",
            "BWWWWB......",
            "BWWWWWB.....",
            "BWWWWWWB....",
            "BWWWWWWWB...",
            "BWWWWWWWWB..",
            "BWWWWWBBBBB.",
            "BWWBWWB.....",
            "BWBBWWB.....",
            "BB..BWWB....",
            "B...BWWB....",
            ".....BWWB...",
            ".....BWWB...",
            "......BB....",
        };

        public static void Draw(byte[] pixels, int width, int height, int x, int y)
        {
            // Block size follows frame height: 720 gives 1, 1080 gives 2 (a 24×36-pixel arrow),
            // and 1440 gives 3.
            int cell = height >= 1400 ? 3 : (height >= 900 ? 2 : 1);
            for (int row = 0; row < Arrow.Length; row++)
            {
                for (int col = 0; col < Arrow[row].Length; col++)
                {
                    char c = Arrow[row][col];
                    if (c == '.')
                        continue;
                    // 'B' writes black and 'W' writes white; all three colour bytes get the same
                    // value, so the BGRA channel order does not matter here.
                    byte level = c == 'W' ? (byte)255 : (byte)0;
                    for (int dy = 0; dy < cell; dy++)
                    {
                        for (int dx = 0; dx < cell; dx++)
                        {
                            int px = x + col * cell + dx;
                            int py = y + row * cell + dy;
                            if (px < 0 || py < 0 || px >= width || py >= height)
                                continue;
                            // Rows are packed at four bytes per pixel with no padding: pixel (10,
                            // 2) in a 100-wide frame starts at byte (2*100+10)*4 = 840.
                            int i = (py * width + px) * 4;
                            pixels[i + 0] = level;
                            pixels[i + 1] = level;
                            pixels[i + 2] = level;
                            pixels[i + 3] = 255;
                        }
                    }
                }
            }
        }
    }
}
