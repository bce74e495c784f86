/*
 * Represents a function, or a group of merged functions, in a call graph, and orders the functions
 * inside a merged group. A merge moves the two parts' live links onto the new group, summing
 * counts where both parts reach the same neighbour. It then tries four concatenations of the
 * parts' member lists and keeps the one whose original links score highest across the join, with
 * close pairs scoring more. Finally the parts' links are marked processed so the caller can drop
 * them.
 */
using System;
using System.Collections.Generic;

namespace PgoLite
{
  class Node
  {
    const int MaxScanDistance = 40;
    string _Name;
    List<Node> _InternalNodes = new List<Node>();
    List<Link> _ExternalLinks = new List<Link>();
    List<Link> _OriginalLinks = new List<Link>();

    public Node(string name, bool metaNode)
    {
      this._Name = name;

      // A meta node starts with no members, while a plain node lists itself, so merges can simply
      // concatenate member lists.
      if (!metaNode)
      {
        _InternalNodes.Add(this);
      }
    }

    public void AddLink(Link newLink)
    {
      _ExternalLinks.Add(newLink);
    }

    public void AddOriginalLink(Link newLink)
    {
      _OriginalLinks.Add(newLink);
    }

    public void ClearExternalNodes()
    {
      for (int linkLoop = 0; linkLoop < _ExternalLinks.Count; linkLoop++)
      {
        _ExternalLinks[linkLoop].MarkAsProcessed();
      }

      _ExternalLinks.Clear();
    }

    public void MergeNodes(List<Link> edges, Node src1, Node src2)
    {
      for (int i = 0; i < 2; i++)
      {
        Node src = (i == 0) ? src1 : src2;
        Node target = (i == 0) ? src2 : src1;

        foreach (Link iter in src._ExternalLinks)
        {
          Node dest = iter.GetOtherNode(src);

          // The link joining the two merged parts is skipped, since it becomes internal to the
          // group.
          if (dest != target)
          {
            bool foundDup = false;
            foreach (Link alreadyLink in this._ExternalLinks)
            {
              if (alreadyLink.IsLinkTo(dest))
              {
                foundDup = true;
                alreadyLink.AddToCount(iter.Count);
                break;
              }
            }

            if (!foundDup)
            {
              Link newLink = new Link(this, dest, iter.Count);
              edges.Add(newLink);
            }

            // The neighbour forgets its link to the absorbed part; the new or enlarged link to
            // this node replaces it.
            dest._ExternalLinks.RemoveAll(delegate(Link link)
            { return link.IsLinkTo(src); });
          }
        }
      }

      List<Node>[] orders = new List<Node>[4];
      {
        for (int j = 0; j < 4; j++)
        {
          orders[j] = new List<Node>();
        }
        orders[0].AddRange(src1._InternalNodes);
        orders[0].AddRange(src2._InternalNodes);
        orders[1].AddRange(src2._InternalNodes);
        orders[1].AddRange(src1._InternalNodes);
        // Reverses src1's list in place after orders 0 and 1 have copied it, so orders 2 and 3 use
        // src1 backwards; src2 is never reversed.
        src1._InternalNodes.Reverse();
        orders[2].AddRange(src1._InternalNodes);
        orders[2].AddRange(src2._InternalNodes);
        orders[3].AddRange(src2._InternalNodes);
        orders[3].AddRange(src1._InternalNodes);

        uint bestValue = 0;
        for (int loopCase = 0; loopCase < 4; loopCase++)
        {
          // The join sits after the first list: src1's length for orders 0 and 2, src2's length
          // for orders 1 and 3.
          int iJoinOffset = ((loopCase & 1) == 0) ? src1._InternalNodes.Count : src2._InternalNodes.Count;
          uint iValue = EvaluateValue(orders[loopCase], iJoinOffset);
          // Because bestValue starts at 0 and the test is >=, some order is always chosen, and
          // ties go to the later order.
          if (iValue >= bestValue)
          {
            bestValue = iValue;
            this._InternalNodes = orders[loopCase];
          }
        }

        // Marks every link the parts still hold as processed, including the one chosen for the
        // merge.
        src1.ClearExternalNodes();
        src2.ClearExternalNodes();
      }
    }

    private static uint ValueFromDistance(int distance)
    {
      // Distance 1, adjacent across the join, is worth 160, and each step up to 4 is worth 40
      // less. Beyond that the value drops by one per step, e.g. 5 gives 39, and 44 or more gives
      // 0.
      uint[] distanceValue = {0, 160, 120, 80, 40};
      if (distance < distanceValue.Length)
      {
        return distanceValue[distance];
      }
      else
      {
        checked
        {
          int retVal = (int) distanceValue[distanceValue.Length - 1] - (distance + 1 - distanceValue.Length);
          if (retVal < 0) retVal = 0;
          return (uint)retVal;
        }
      }
    }

    /// <summary>
    /// Sums distance value times count for each original link of a node in the 40 slots before the
    /// join that touches a node in the 40 slots from it. For example, [A,B] with join 1 and an A–B
    /// count of 3 gives 160 × 3 = 480. Overflow throws.
    /// </summary>
    private static uint EvaluateValue(List<Node> nodes, int joinIndex)
    {
      uint retVal = 0;

      checked
      {
        // Check source nodes
        for (int sourceLoop = joinIndex - MaxScanDistance; sourceLoop < joinIndex; sourceLoop++)
        {
          if (sourceLoop >= 0)
          {
            Node srcNode = nodes[sourceLoop];

            foreach (Link edge in srcNode._OriginalLinks)
            {
              // Check target nodes
              for (int iTargetLoop = joinIndex; iTargetLoop < (joinIndex + MaxScanDistance); iTargetLoop++)
              {
                if (iTargetLoop >= nodes.Count) break;

                if (edge.IsLinkTo(nodes[iTargetLoop]))
                {
                  int distance = iTargetLoop - sourceLoop;
                  uint thisValue = ValueFromDistance(distance);
                  thisValue *= edge.Count;
                  retVal += thisValue;
                }
              }
            }
          }
        }
        return retVal;
      }
    }

    public IList<Node> InternalNodes { get { return _InternalNodes.AsReadOnly(); } }

    public string Name { get { return this._Name; } }
  }
}
