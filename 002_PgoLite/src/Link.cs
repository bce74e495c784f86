/*
 * Weighted, undirected edge between two Nodes. The public constructor registers the link with both
 * endpoints and gives each an unprocessed copy as an original link, which keeps the count from
 * construction when the live link is later processed or grown.
 */
namespace PgoLite
{
  class Link
  {
    Node _Src;
    Node _Dest;
    uint _Count;
    bool _Processed;

    public Link(Node src, Node dest, uint count)
    {
      this._Src = src;
      this._Dest = dest;
      this._Count = count;

      src.AddLink(this);
      dest.AddLink(this);

      Link originalLink = new Link(this);
      src.AddOriginalLink (originalLink);
      dest.AddOriginalLink(originalLink);
    }

    private Link(Link template)
    {
      this._Src = template._Src;
      this._Dest = template._Dest;
      this._Count = template._Count;
    }

    public bool IsLinkTo(Node node)
    {
      return ((node == _Src) || (node == _Dest));
    }

    public Node GetOtherNode(Node node)
    {
      if (node == _Src)
      {
        return _Dest;
      }
      return _Src;
    }

    public Node Src { get { return _Src; } }
    public Node Dest { get { return _Dest; } }
    public uint Count { get { return _Count; } }
    /// <summary>
    /// Processed links report zero, which is how the coalescing loop recognises and drops edges
    /// absorbed by a merge.
    /// </summary>
    public uint ActiveCount { get { return _Processed ? 0 : _Count; } }

    public void MarkAsProcessed()
    {
      _Processed = true;
    }

    public void AddToCount(uint add)
    {
      _Count += add;
    }
  }
}
