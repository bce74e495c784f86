/*
 * Holds a captured chain of call addresses and gives it value semantics: ordering, equality and
 * hashing all look only at the address array, so two stacks with the same addresses in the same
 * order count as the same. The description methods turn each address into text through
 * TraceReader.DescribeAddress, one entry per stack level. The whole-stack overloads pass their
 * work down to the single-level one.
 */
using System;
using System.IO;
using System.Collections.Generic;


namespace TraceDumpEngine
{
    public sealed class CallStack : System.Collections.IComparer
    {
        #region Comparison
        
        /* IMPORTANT
         * All fields of this object must be taken into account here
         */
        
        private uint[] _Calls;
        
        int System.Collections.IComparer.Compare(object x, object y)
        {
            CallStack lhs = (CallStack)x,
                      rhs = (CallStack)y;
            // Orders by length first, so a shorter stack sorts before a longer one whatever its
            // addresses; e.g. {9} precedes {1, 2}.
            if(lhs._Calls.Length < rhs._Calls.Length)
                return -1;
            if(lhs._Calls.Length > rhs._Calls.Length)
                return 1;

            // Stacks of equal length are then compared address by address, and the first differing
            // pair decides: {1, 5} precedes {1, 7}.
            for(int i=0; i<lhs._Calls.Length; i++)
                if(lhs._Calls[i] != rhs._Calls[i])
                    return lhs._Calls[i].CompareTo(rhs._Calls[i]);
            return 0;
        }

        /* IMPORTANT
         * All fields of this object must be taken into account here
         */

        public static bool operator == (CallStack lhs, CallStack rhs) 
        {
            // If both are null, or both are same instance, return true.
            if (object.ReferenceEquals(lhs, rhs))
                return true;

            if ((object)lhs == null || (object)rhs == null)
                return false;

            // Applies the same content test as the comparer, but only reports whether the stacks
            // are equal.
            if(lhs._Calls.Length != rhs._Calls.Length)
                return false;

            for(int i=0; i<lhs._Calls.Length; i++)
                if(lhs._Calls[i] != rhs._Calls[i])
                    return false;
            return true;
        }

        /* IMPORTANT
         * All fields of this object must be taken into account here
         */

        public static bool operator != (CallStack x, CallStack y) 
        {
            return !(x == y);
        }

        /* IMPORTANT
         * All fields of this object must be taken into account here
         */

        public override bool Equals(object obj) 
        {
            // Goes through the == operator, so the null and same-instance cases are handled there.
            return this == (obj as CallStack);
        }

        /* IMPORTANT
         * All fields of this object must be taken into account here
         */

        public override int GetHashCode()
        {
            
            // An XOR of the address hashes does not depend on order, so equal stacks always hash
            // alike; an empty stack hashes to 0.
            int hash = 0;
            for(int i=0; i<_Calls.Length; i++)
                hash ^= _Calls[i].GetHashCode();
            return hash;
        }

        #endregion Comparison

        internal CallStack(uint[] callStack)
        {
            // The array is kept by reference, so later changes the caller makes to it show through
            // in every comparison and description.
            _Calls = callStack;
        }

        public IList<uint> Addresses
        {
            get 
            {
                // Wraps the array in a read-only view instead of copying it.
                return System.Array.AsReadOnly(_Calls);
            }
        }

        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="TraceDumpEngine.AddressNotFountException"/>
        public void WriteDescription(TraceReader traceReader, TextWriter outputWriter, int stackLevel)
        {
            if (traceReader == null)
                throw new ArgumentNullException("traceReader");
            if (outputWriter == null)
                throw new ArgumentNullException("outputWriter");

            // stackLevel indexes the array directly, so it must lie between 0 and the stack length
            // minus one.
            uint address = _Calls[stackLevel];
            uint offset;
            string symbolName = traceReader.DescribeAddress(address, AddressCategory.SymbolOnly, out offset);
            // The number printed after the plus sign is the address minus the offset returned with
            // the symbol.
            uint stackOffset = address - offset;

            // An empty symbol name means no symbol was found, and the address is still printed as
            // eight hex digits, e.g. "00401a2c: no symbol found".
            if (symbolName.Length > 0)
                outputWriter.Write("{0:x8}: {1:s}+{2:d}", address, symbolName, stackOffset);
            else
                outputWriter.Write("{0:x8}: no symbol found", address);
        }

        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="TraceDumpEngine.AddressNotFountException"/>
        public void WriteDescription(TraceReader traceReader, TextWriter outputWriter, string separator)
        {
            if (traceReader == null)
                throw new ArgumentNullException("traceReader");
            if (outputWriter == null)
                throw new ArgumentNullException("outputWriter");

            // A null separator falls back to CRLF, and the two-argument overload relies on this.
            if (separator == null)
                separator = "\r\n";

            for (int i = 0; i < _Calls.Length; i++)
            {
                // The separator is written only between entries, so nothing follows the last one
                // and an empty stack writes nothing.
                if (i != 0)
                    outputWriter.Write(separator);
                WriteDescription(traceReader, outputWriter, i);
            }
        }

        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="TraceDumpEngine.AddressNotFountException"/>
        public void WriteDescription(TraceReader traceReader, TextWriter outputWriter)
        {
            if (traceReader == null)
                throw new ArgumentNullException("traceReader");
            if (outputWriter == null)
                throw new ArgumentNullException("outputWriter");

            // Null selects the CRLF default, which puts each stack level on its own line.
            WriteDescription(traceReader, outputWriter, null);
        }
    }
}
