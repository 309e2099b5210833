namespace Nvr;

/// <summary>The NVR's own motion detector, fed with the pictures MotionDecoder shrinks from a stream it
/// decodes itself. The detector writes no event or recording - it only notices when the motion state
/// changes.</summary>
public sealed class MotionDetector
{
    /// <summary>
    /// Per picture, an unchanged pixel moves 5% of the way toward its new value; a changed pixel
    /// moves only 0.5%.
    /// </summary>
    private const double BackgroundRate = 0.05;
    private const double ForegroundRate = 0.005;

    private float[] _background = Array.Empty<float>();
    private int _width, _height;
    private int _above, _below;

    public bool Motion { get; private set; }

    /// <summary>The share of the counted cells that changed in the last picture.</summary>
    public double LastChange { get; private set; }
    public int StartFrames { get; set; } = 1;
    public int EndFrames { get; set; } = 8;
    public int LightingResets { get; private set; }
    /// <summary>The share of a cell's pixels that must change for the cell to count as changed.</summary>
    public double CellShare { get; set; } = 0.1;
    /// <summary>When more than this share of the picture changes at once the light probably changed
    /// with it, and the background is started over instead of raising motion.</summary>
    public double LightingChange { get; set; } = 0.6;

    /// <summary>Compares a picture with the background. Only cells inside the motion area are counted;
    /// without an area the picture is split into 22 columns and 15 rows and every cell counts. The share
    /// of changed cells is measured against the minimum area percentage. Returns true when the motion
    /// state changed since the previous picture.</summary>
    public bool Add(byte[] picture, int width, int height, int sensitivity, double minimumAreaPercent,
        bool[]? cells = null, int columns = 0, int rows = 0)
    {
        // A new size or a first picture only seeds the background from the picture itself; no
        // motion is reported until the next picture.
        if (width != _width || height != _height || _background.Length != width * height)
        {
            _width = width;
            _height = height;
            _background = new float[width * height];
            for (int i = 0; i < _background.Length; i++)
            {
                _background[i] = picture[i];
            }
            _below = _above = 0;
            return false;
        }
        // Sensitivity is clamped to 1 to 100 and mapped linearly onto a pixel difference from 60
        // down to 8. Sensitivity 1 gives 60, 100 gives 8, and 50 gives 60 - 49*52/99, about 34.
        int threshold = (int)Math.Round(60 - (Math.Clamp(sensitivity, 1, 100) - 1) * (60d - 8) / (100 - 1));
        // A mask whose length does not match columns times rows is ignored, and the whole picture
        // is counted instead.
        bool area = cells != null && columns > 0 && rows > 0 && cells.Length == columns * rows;
        if (!area)
        {
            columns = 22;
            rows = 15;
        }
        if (_cellPixels.Length != columns * rows)
        {
            _cellPixels = new int[columns * rows];
            _cellChanged = new int[columns * rows];
        }
        Array.Clear(_cellPixels);
        Array.Clear(_cellChanged);
        int changed = 0;
        for (int y = 0; y < height; y++)
        {
            // The Min calls keep the rounded row and column indices inside the grid whatever the
            // picture size.
            int row = Math.Min(rows - 1, y * rows / height) * columns;
            int at = y * width;
            for (int x = 0; x < width; x++)
            {
                int index = at + x;
                float background = _background[index];
                byte value = picture[index];
                bool moved = Math.Abs(value - background) > threshold;
                int cell = row + Math.Min(columns - 1, x * columns / width);
                _cellPixels[cell]++;
                if (moved)
                {
                    changed++;
                    _cellChanged[cell]++;
                }
                // Quick to follow a still scene, slow to follow movement - a person crossing the picture
                // is not background however often they cross it.
                _background[index] = background + (float)((value - background) * (moved ? ForegroundRate : BackgroundRate));
            }
        }
        // This test counts single changed pixels over the whole picture, including areas outside
        // the mask. With the default 0.6, more than 60% changed resets the background, and the
        // picture is treated as a picture without motion.
        if (changed > LightingChange * width * height)
        {
            for (int i = 0; i < _background.Length; i++)
            {
                _background[i] = picture[i];
            }
            LightingResets++;
            LastChange = 0;
            return Settle(false);
        }
        int considered = 0, alight = 0;
        for (int i = 0; i < _cellPixels.Length; i++)
        {
            if (area && !cells![i])
            {
                continue;
            }
            considered++;
            // A cell with no pixels never counts as changed, which can happen when the grid has
            // more cells than the picture has pixels.
            if (_cellPixels[i] > 0 && _cellChanged[i] >= CellShare * _cellPixels[i])
            {
                alight++;
            }
        }
        LastChange = considered == 0 ? 0 : (double)alight / considered;
        // The minimum area is clamped to 0.1 to 100 percent, so a zero or negative setting cannot
        // mark every picture as motion.
        return Settle(considered > 0 && LastChange * 100 >= Math.Clamp(minimumAreaPercent, 0.1, 100));
    }

    /// <summary>Motion starts after StartFrames pictures in a row with motion and ends after EndFrames
    /// pictures in a row without.</summary>
    private bool Settle(bool seen)
    {
        if (seen)
        {
            // Counters are reset on the opposite outcome, so only an unbroken run of pictures can
            // start or end motion.
            _above++;
            _below = 0;
        }
        else
        {
            _below++;
            _above = 0;
        }
        bool before = Motion;
        if (!Motion && _above >= StartFrames)
        {
            Motion = true;
        }
        else if (Motion && _below >= EndFrames)
        {
            Motion = false;
        }
        return Motion != before;
    }

    /// <summary>The masks or the picture being shown changed - the next picture starts over.</summary>
    public void Reset()
    {
        _background = Array.Empty<float>();
        _width = _height = 0;
        _above = _below = 0;
        Motion = false;
        LastChange = 0;
    }
    /// <summary>
    /// Scratch counts per cell, reused between calls and resized only when the grid changes.
    /// </summary>
    private int[] _cellPixels = Array.Empty<int>(), _cellChanged = Array.Empty<int>();
}
