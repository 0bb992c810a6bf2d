/*
 * Splits pages into consecutive groups of at most _maxPages, keeping their order. For example, 12
 * pages with the default of 5 give groups of 5, 5 and 2, and no pages give an empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Simple.OCRLlm;

public sealed class DefaultPageChunker : IPageChunker
{
    private readonly int _maxPages;

    public DefaultPageChunker(int maxPages = 5)
    {
        _maxPages = maxPages;
    }

    public IList<IList<PageImage>> Chunk(IList<PageImage> pages)
    {
        var result = new List<IList<PageImage>>();

        var index = 0;

        while (index < pages.Count)
        {
            result.Add(pages.Skip(index).Take(_maxPages).ToList());

            index += _maxPages;
        }

        return result;
    }
}
