using System.Collections.Generic;

namespace Simple.ImageEdit;

/// <summary>
/// A document's text lines with their positions, shaped as Textract blocks so that a cloud OCR
/// service's JSON reads into it.
/// </summary>
public class PdfGeometryDocument
{
    public List<PdfLineBlock> Blocks { get; set; } = new List<PdfLineBlock>();
}

public class PdfLineBlock
{
    /// <summary>"LINE" for a text line.</summary>
    public string BlockType { get; set; }

    public string Text { get; set; }

    /// <summary>The page, from 1.</summary>
    public int Page { get; set; }

    public Geometry Geometry { get; set; }
}

public class Geometry
{
    public BoundingBox BoundingBox { get; set; }
}

/// <summary>
/// A box as fractions of the page, measured from its top left.
/// </summary>
public class BoundingBox
{
    public float Left { get; set; }

    public float Top { get; set; }

    public float Width { get; set; }

    public float Height { get; set; }
}
