/*
 * Builds a linker function-order list from instruction traces. For each trace it loads the chosen
 * module's PDB, counts taken calls between functions in that module, and collects the data symbols
 * it touches; all traces share one count table. The table is cleaned by zeroing pairs with listed
 * helper routines and self-calls and folding both directions of a pair into one. It is then
 * coalesced greedily, heaviest edge first, into groups whose member order is written out, followed
 * by the data symbols.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

using Dia2Lib;
using TraceDumpEngine;


namespace PgoLite
{
  class PgoLite
  {
    /// <summary>
    /// Functions whose names start with any of these are kept out of the ordering, because every
    /// call pair involving one is zeroed.
    /// </summary>
    static readonly string[] prefixesToSkip = new string[] { "__savefpr", "__restfpr",
                                                             "__savevmx", "__restvmx",
                                                             "__savegpr",
                                                             "memmove",
                                                             "memset",
                                                             "memcpy",
                                                             "_blkmov",
                                                             "__u64tod",
                                                             "_RtlCheckStack12",
                                                             "_stricmp",
                                                             "strncmp",
                                                             "strchr",
                                                             "_ctrlfp",
                                                             "_frnd"
                                                           };

    static void Main(string[] rawArgs)
    {
      bool saveDataSymbols = true;

      List<string> traces = new List<string>();

      string moduleName = null;
      string outFilename = null;

      // Option prefixes are matched case-insensitively; every other argument is taken as a trace
      // path.
      foreach (string arg in rawArgs)
      {
        if (arg.ToLower(CultureInfo.CurrentCulture).StartsWith("/module="))
        {
          moduleName = arg.Substring("/module=".Length);
        }
        else if (arg.ToLower(CultureInfo.CurrentCulture).StartsWith("/out="))
        {
          outFilename = arg.Substring("/out=".Length);
        }
        else
        {
          traces.Add(arg);
        }
      }

      if (traces.Count < 1)
      {
        Console.Error.WriteLine("PgoLite [/module=moduleName] inputtrace1 inputtrace2 ... inputtracen [/out=linkorderoutput]");
        Console.Error.WriteLine("Creates a link order file from symbols in traces to be input to the linker.");
        Console.Error.WriteLine("If /out is not specified then results are printed");
        return;
      }

      TextWriter output = Console.Out;
      try
      {
        if (outFilename != null)
        {
          output = new StreamWriter(outFilename);
        }

        Console.Error.WriteLine("Scanning traces to record function call pairs.");
        List<IDiaSymbol> dataSymbols = new List<IDiaSymbol>();
        IDictionary<string, IDictionary<string, uint>> functionCalls = ProcessTraces(moduleName, traces, dataSymbols);
        // Null means a module or its symbols could not be found for some trace, and then no
        // function list is written.
        if (functionCalls != null)
        {
          CleanupCallRecords(functionCalls);
          IDictionary<string, Node> results = ProcessCallRecords(functionCalls);

          if (outFilename != null)
          {
            Console.Error.WriteLine("Writing results to {0}.", outFilename);
          }

          // Each remaining node holds a group of functions, and its members are written in the
          // order MergeNodes chose.
          foreach (Node node in results.Values)
          {
            foreach (Node inNode in node.InternalNodes)
            {
              output.WriteLine("{0}", inNode.Name);
            }
          }

          if (saveDataSymbols)
          {
            output.WriteLine("");
            output.WriteLine("");
            output.WriteLine("");
            output.WriteLine("; Data symbols:");

            // Sort by size 
            dataSymbols.Sort(delegate(IDiaSymbol x, IDiaSymbol y) { return x.length.CompareTo(y.length); });

            // After the ascending sort by length, the smallest data symbols are written first, one
            // name per line.
            foreach (IDiaSymbol dataInfo in dataSymbols)
            {
              output.WriteLine("{0:s}", dataInfo.name);
            }
          }
        }

        if (outFilename != null)
        {
          output.Close();
        }
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("Error: {0}", e.ToString());
        // A StreamWriter exists only when /out was given; closing it flushes what was written
        // before the error.
        if (output != Console.Out)
        {
          output.Close();
        }
      }
    }

    static IDictionary<string, IDictionary<string, uint>> ProcessTraces(string moduleName, List<string> traceNames, List<IDiaSymbol> dataSymbols)
    {
      IDictionary<string, IDictionary<string, uint>> functionCalls = new Dictionary<string, IDictionary<string, uint>>();

      // For tracking uniqueness
      IDictionary<string, bool> dataOnlys = new Dictionary<string, bool>();

      foreach (string traceName in traceNames)
      {
        Console.Error.WriteLine("Processing trace '{0:s}'", traceName);

        TraceReader trace = new TraceReader(traceName, false);
        IList<ModuleInfo> modules = trace.Modules;
        ModuleInfo srcModuleInfo = null;

        if (moduleName != null)
        {
          // Search modules and find the one that matches
          foreach (ModuleInfo mi in modules)
          {
            // This is a case-insensitive substring match, and the loop does not stop, so the last
            // matching module wins.
            if (mi.ModuleName.ToLower(CultureInfo.CurrentCulture).Contains(moduleName.ToLower(CultureInfo.CurrentCulture)))
            {
              srcModuleInfo = mi;
            }
          }

          if (srcModuleInfo == null)
          {
            // Not found
            Console.Error.WriteLine("Failed to find module name {0} in any of the loaded modules for trace {1}", moduleName, traceName);
            return null;
          }
        }
        else
        {
          // Without /module, the last module in the trace's module list is used.
          srcModuleInfo = modules[modules.Count - 1];
        }

        string pdbName = srcModuleInfo.SymbolPath;

        System.Guid dia2FilterGuid = srcModuleInfo.Guid;

        IDiaDataSource diaSource = new DiaSource();
        try
        {
          // The PDB must match the module's GUID, timestamp and age; a COMException falls back to
          // the same file name in the trace's folder.
          diaSource.loadAndValidateDataFromPdb(pdbName, ref dia2FilterGuid, srcModuleInfo.TimeStamp, srcModuleInfo.PdbAge);
        }
        catch (COMException)
        {
          // Couldn't load pdb path in trace, try the trace's folder
          string pathToTrace = traceName.Substring(0, traceName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

          int pdbNameStart = pdbName.LastIndexOf('\\') + 1;
          string justPdbName = pdbName.Substring(pdbNameStart, pdbName.Length - pdbNameStart);
          // pathToTrace keeps the trace path up to its last separator. With no separator,
          // LastIndexOfAny gives -1, the prefix is empty, and the PDB name is tried relative to
          // the working directory.
          try
          {
            diaSource.loadAndValidateDataFromPdb(pathToTrace + justPdbName, ref dia2FilterGuid, srcModuleInfo.TimeStamp, srcModuleInfo.PdbAge);
          }
          catch (COMException)
          {
            Console.Error.WriteLine("Couldn't load symbols from {0:s} or {1:s}.", pdbName, justPdbName);
            return null;
          }
        }

        uint loadAddress = srcModuleInfo.LoadAddress;
        uint endAddress = loadAddress + srcModuleInfo.Size;

        IDiaSession session = null;
        diaSource.openSession(out session);
        // Setting the load address lets findSymbolByVA take the trace's runtime addresses
        // directly.
        session.loadAddress = srcModuleInfo.LoadAddress;

        while (!trace.IsEOF())
        {
          Instruction inst = trace.ReadInstruction();

          // Capture from call + branch
          bool takenCall = false;
          uint targetAddress = 0;
          // For a taken call, the next traced instruction is the callee's first one, so its
          // address is the call target. Peeking leaves that instruction to be read by the next
          // iteration.
          if (inst.IsTakenFunctionCall && (!trace.IsEOF()))
          {
            Instruction targetInst = trace.PeekInstruction();
            targetAddress = targetInst.Address;
            takenCall = true;
          }

          // Capture memory accesses
          TraceDumpEngine.MemoryAccessInfo memAccess = inst.MemoryAccess;
          // A memory access supplies the accessed address as the target.
          if (memAccess.Category != TraceDumpEngine.MemoryAccessCategory.None)
          {
            targetAddress = inst.MemoryAccess.Address;
          }

          // Lookup source and targets in DIA
          if ((targetAddress != 0) && (targetAddress >= loadAddress) && (targetAddress < endAddress))
          {
            // Only nonzero targets inside [loadAddress, endAddress) reach here; other addresses
            // lie outside the chosen module.
            IDiaSymbol symbol = GetSymbol(session, targetAddress);
            if (symbol != null)
            {
              if (takenCall)
              {
                string symbolName = symbol.name;

                // Every callee gets an entry even if it never calls anything, so
                // CleanupCallRecords can index functionCalls by a callee name.
                if (!functionCalls.ContainsKey(symbolName))
                {
                  functionCalls[symbolName] = new Dictionary<string, uint>();
                }


                // The caller is the function containing the call instruction; if no symbol covers
                // it, the call is not counted.
                IDiaSymbol srcFunc = GetSymbol(session, inst.Address);
                if (srcFunc != null)
                {
                  IDictionary<string, uint> callees;
                  functionCalls.TryGetValue(srcFunc.name, out callees);
                  if (callees == null)
                  {
                    callees = new Dictionary<string, uint>();
                    functionCalls[srcFunc.name] = callees;
                  }

                  uint callCount;
                  callees.TryGetValue(symbolName, out callCount);
                  // TryGetValue leaves callCount at 0 for a new pair, so the first call stores 1.
                  callees[symbolName] = callCount + 1;
                }
              }
              else
              {
                // dataOnlys keeps each data symbol name once across all traces, and the first
                // symbol object seen is the one kept.
                if (!dataOnlys.ContainsKey(symbol.name))
                {
                  dataOnlys[symbol.name] = true;
                  dataSymbols.Add(symbol);
                }
              }
            }
          }

          // Prints progress about every 100,000 instructions, and the carriage return rewrites the
          // same console line.
          if (trace.InstructionsRead % 100000 == 1)
          {
            Console.Error.Write("{0,5:f1} million instructions processed.\r", trace.InstructionsRead / 1E6);
          }
        }

        Console.Error.WriteLine("");
      }
      return functionCalls;
    }

    /// <summary>
    /// Edits counts in place so each reorderable pair keeps one nonzero direction. For example,
    /// with A→B 5 and B→A 2, processing A gives A→B 7 and B→A 0. Processing B later moves the 7 to
    /// B→A and zeroes A→B, so the sum always sits on one direction.
    /// </summary>
    static void CleanupCallRecords(IDictionary<string, IDictionary<string, uint>> functionCalls)
    {
      // First create list of nodes, so original collection can be modified
      List<string> origList = new List<string>();
      // Keys at both levels are copied into lists first, because the loops write to these
      // dictionaries while walking them.
      foreach (string srcString in functionCalls.Keys)
      {
        origList.Add(srcString);
      }

      foreach (string srcString in origList)
      {
        bool srcCanBeReordered = FunctionCanBeReordered(srcString);

        // Get list of records
        List<string> records = new List<string>();
        foreach (string destString in functionCalls[srcString].Keys)
        {
          records.Add(destString);
        }

        foreach (string destString in records)
        {
          bool destCanBeReordered = FunctionCanBeReordered(destString);

          // A pair is dropped if either side is a skipped helper, whichever side is the caller.
          if (!srcCanBeReordered || !destCanBeReordered)
          {
            functionCalls[srcString][destString] = 0;
          }
          else
          {
            // Don't allow self-loops
            if (destString == srcString)
            {
              functionCalls[srcString][destString] = 0;
            }
            else
            {
              // make counts uniform
              IDictionary<string, uint> reverseLink = functionCalls[destString];

              uint revCount;
              if (reverseLink.TryGetValue(srcString, out revCount))
              {
                reverseLink[srcString] = 0;

                // Zero out reverse link now that we've used its value
                functionCalls[srcString][destString] += revCount;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Each round merges the two ends of the heaviest live edge into a new meta node, until no live
    /// edge remains. Returns the nodes left, keyed by name.
    /// </summary>
    static IDictionary<string, Node> ProcessCallRecords(IDictionary<string, IDictionary<string, uint>> functionCalls)
    {
      Console.Error.WriteLine("Analyzing call patterns to optimize function ordering.");

      // Build edge lists for call records
      IDictionary<string, Node> nodes = new Dictionary<string, Node>();
      List<Link> edges = new List<Link>();
      foreach (string srcString in functionCalls.Keys)
      {
        foreach (KeyValuePair<string, uint> callee in functionCalls[srcString])
        {
          // Zeroed records get no node or edge, so a function whose only pairs were zeroed is left
          // out of the output.
          if (callee.Value != 0)
          {
            Node srcNode;
            if (!nodes.TryGetValue(srcString, out srcNode))
            {
              srcNode = new Node(srcString, false);
              nodes[srcString] = srcNode;
            }
            Node destNode;
            if (!nodes.TryGetValue(callee.Key, out destNode))
            {
              destNode = new Node(callee.Key, false);
              nodes[callee.Key] = destNode;
            }
            // Each Link registers itself with both nodes, so the graph can be reached from the
            // nodes as well as from edges.
            Link newLink = new Link(srcNode, destNode, callee.Value);
            edges.Add(newLink);
          }
        }
      }

      // Coalesce edges
      int origJoinSize = edges.Count;
      int joinID = 0;
      while (edges.Count > 0)
      {
        // Run through each edge to know which connection is best
        Link bestEdge = edges[0];
        uint bestEdgeCount = bestEdge.ActiveCount;
        // Ties on count go to the larger source name, then the larger destination name, using
        // culture-sensitive CompareTo.
        foreach (Link edge in edges)
        {
          if (edge.ActiveCount > bestEdgeCount)
          {
            bestEdge = edge;
            bestEdgeCount = bestEdge.ActiveCount;
          }
          else if (edge.ActiveCount == bestEdgeCount)
          {
            int val = edge.Src.Name.CompareTo(bestEdge.Src.Name);
            if ((val > 0) || ((val == 0) && (edge.Dest.Name.CompareTo(bestEdge.Dest.Name) > 0)))
            {
              bestEdge = edge;
              bestEdgeCount = bestEdge.ActiveCount;
            }
          }
        }

        Node srcNode = bestEdge.Src;
        Node destNode = bestEdge.Dest;

        // Merged nodes are named "node 0", "node 1" and so on in merge order, and the name is also
        // their key in nodes.
        string mergeName = "node " + joinID;
        joinID++;

        Node mergedNode = new Node(mergeName, true);
        mergedNode.MergeNodes(edges, srcNode, destNode);
        nodes[mergedNode.Name] = mergedNode;
        // The two parts leave the result map. The RemoveAll below drops every link they held, all
        // marked processed by MergeNodes, while links created by the merge stay.
        nodes.Remove(srcNode.Name);
        nodes.Remove(destNode.Name);

        // Remove edges that aren't valid any more
        edges.RemoveAll(delegate(Link link)
        { return link.ActiveCount == 0; });

        Console.Error.Write("{0,5:f1}% done.  \r", 100.0 * (1.0 - ((double)edges.Count / origJoinSize)));
      }
      Console.Error.WriteLine("");

      return nodes;
    }

    /// <summary>
    /// Returns the public symbol at the address, or null when neither a public nor a function
    /// symbol covers it. A function symbol without a public one prints advice and throws, which
    /// ends the run through the catch in Main.
    /// </summary>
    static IDiaSymbol GetSymbol(IDiaSession session, uint address)
    {
      IDiaSymbol symbol;

      // First, try loading as a public symbol type
      session.findSymbolByVA(address, SymTagEnum.SymTagPublicSymbol, out symbol);

      if (symbol == null)
      {
        // If not, try loading as a SymTagFunction
        session.findSymbolByVA(address, SymTagEnum.SymTagFunction, out symbol);
        if (symbol != null)
        {
          Console.Error.WriteLine("Public symbol name not found. Make sure you have the VS 2005 version of DIA2 registered,");
          Console.Error.WriteLine("then exit Visual Studio, restart it, and rebuild the project.");
          throw new Exception();
        }
      }
      return symbol;
    }

    /// <summary>
    /// Runs a culture-sensitive prefix test against prefixesToSkip and returns true when no prefix
    /// matches.
    /// </summary>
    static bool FunctionCanBeReordered(string functionName)
    {
      foreach (string str in prefixesToSkip)
      {
        if (functionName.StartsWith(str))
        {
          return false;
        }
      }

      return true;
    }
  }
}
