/*
 * Holds one encoded page image with its page number and MIME type, and a document as an ordered
 * list of such pages.
 */
using System.Collections.Generic;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;

namespace Simple.OCRLlm;

public class PageImage
{
    public int PageNumber { get; set; }

    public byte[] ImageBytes { get; set; }

    public string MimeType { get; set; }
}

public class DocumentImage
{
    public IList<PageImage> Pages { get; set; } = new List<PageImage>();
}
