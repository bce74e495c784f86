/*
 * Decodes an instruction trace read as 32-bit words from a stream. Each call to ReadInstruction
 * takes an opcode, either from the stream or from a per-address opcode cache, and checks it and
 * the current address. It then adds statistics counters and an instruction category, and reads any
 * extra words the instruction needs, such as the next instruction address or a memory address and
 * size. The expected address of the next instruction is kept in _Address, which advances by 4 per
 * instruction and is replaced whenever the trace supplies an address. The kind of extra read each
 * instruction needed is stored on the execution, so later cached executions at the same address
 * can replay that read without decoding again.
 */
namespace TraceDumpEngine {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;

	/// <summary>
	/// Holds one RawReader plus the running decode state; every word, whether opcode, address, size
	/// or discarded value, is taken from that single reader in order.
	/// </summary>
	internal class InstructionCracker {
		/// <summary>
		/// The owned flag is handed to RawReader unchanged. Statistics and the branch-target set
		/// start empty, and _Address starts at zero until an address is read or assigned.
		/// </summary>
		internal InstructionCracker(Stream stream, bool owned) {
			_reader = new RawReader(stream, owned);
			_Statistics = new Statistics();
			_BranchTargets = new Dictionary<UInt32, bool>();
		}

		/// <summary>
		/// Delegates to the RawReader, which received the owned flag at construction.
		/// </summary>
		internal void Close() {
			_reader.Close();
		}

		/// <summary>
		/// Delegated to RawReader; this class keeps no position of its own.
		/// </summary>
		internal long Position {
			get {
				return _reader.Position;
			}
		}

		internal float GetProgress() {
			return _reader.GetProgress();
		}

		/// <summary>
		/// Forwards to the Statistics instance only; _Address and _BranchTargets are left as they
		/// are.
		/// </summary>
		internal void ReadInstructionResetCounts() {
			_Statistics.ReadInstructionResetCounts();
		}

		/// <summary>
		/// Adds vector-unit counters by splitting on PrimaryOpcode (4, 5, 6 or 0x1F) and then on
		/// bit groups of VXExtendedOpcode. It only appends counters and never reads the trace or
		/// sets the category, so ReadInstruction must fill PrimaryOpcode, VXExtendedOpcode and
		/// _Opcode first. Any other primary opcode adds nothing.
		/// </summary>
		static void VmxOpcodes(InstructionExecution execution) {
			switch (execution.PrimaryOpcode) {
				case 4: {
					AddIMix(execution, StatisticsCounter.VmxInstructions);
					// Primary 4 dispatches on the low six bits of the 11-bit VX field; nested
					// switches then test the whole field or other bit groups.
					switch (execution.VXExtendedOpcode & 0x3f) {
						case 0: 
							AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
							// Bits 6 to 9 pick the arithmetic kind. VX 0x180 gives (0x180 >> 6) &
							// 0xf = 6, carry; VX 0x000 or 0x080 give modulo; VX 0x200 gives 8 and
							// falls to saturated.
							switch ((int)(execution.VXExtendedOpcode >> 6) & 0xf) {
								case 0x6:
									AddIMix(execution, StatisticsCounter.VmxCarryMathInstructions);
									break;
								case 0x0:
								case 0x1:
								case 0x2:
									AddIMix(execution, StatisticsCounter.VmxModuloMathInstructions);
									break;
								default:
									AddIMix(execution, StatisticsCounter.VmxSaturatedMathInstructions);
									break;
							}
							break;

						case 0x02:
							AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
							break;

						case 0x4:
							AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);

							switch (execution.VXExtendedOpcode) {
								case 0x604:
								case 0x644:
									AddIMix(execution, StatisticsCounter.VmxMoveSpecialInstructions);
									break;
							}
							break;

						case 0x6:
							AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
							AddIMix(execution, StatisticsCounter.VmxCompareInstructions);
							// Bit 10 of the opcode (1024) marks the recording form, counted in
							// addition to the plain compare.
							if ((execution._Opcode & 1024u) != 0)
								AddIMix(execution, StatisticsCounter.VmxCompareRecordingInstructions);
							break;

						case 0x00a:
							AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
							// The first four values, and any value not listed, get only the float
							// counter added above.
							switch (execution.VXExtendedOpcode) {
								case 0x00a:
								case 0x04a:
								case 0x40a:
								case 0x44a:
									break;

								case 0x10a:
									// vr_format
									AddIMix(execution, StatisticsCounter.VmxResInstructions);
									break;

								case 0x14a:
									// vr_format
									AddIMix(execution, StatisticsCounter.VmxRsqrteInstructions);
									break;

								case 0x18a:
									// vr_format, vector 2**x estimate
									AddIMix(execution, StatisticsCounter.VmxExpteInstructions);
									break;

								case 0x1ca:
									// vr_format, vector log2 estimate
									AddIMix(execution, StatisticsCounter.VmxLogeInstructions);
									break;

								case 0x20a:
								case 0x24a:
								case 0x28a:
								case 0x2ca:
									// Vector Round Float to FP Integer Nearest
									AddIMix(execution, StatisticsCounter.VmxRoundInstructions);
									break;

								case 0x30a:
								case 0x34a:
								case 0x38a:
								case 0x3ca:
									AddIMix(execution, StatisticsCounter.VmxConvertInstructions);
									break;
							}
							break;

						case 0xc:
							// Only 0x40c and 0x44c count as simple; every other value whose low
							// six bits are 0xc counts as permute.
							switch (execution.VXExtendedOpcode) {
								case 0x40c:
									AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
									break;
								case 0x44c:
									AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
									break;
								default:
									AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
									break;
							}
							break;

						case 0xe:
							AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
							break;

						case 0x2a:
							AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
							break;

						case 0x2b:
							AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
							AddIMix(execution, StatisticsCounter.VmxVpermInstructions);
							break;

						case 0x2c:
							// vr_vector vsldoi
							AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
							break;

						case 0x2e:
						case 0x2f:
							// vrfour, madd vmaddfp and vnmsubfp
							AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
							AddIMix(execution, StatisticsCounter.VmxMaddInstructions);
							break;

						default:
							// Values reaching here with bit 0x10 set are simple; the rest are
							// counted only when (VX & 0x33) == 3. Example: VX 0x403 has low six
							// bits 3, bit 0x10 clear, VX & 0x33 = 3, bit 0x100 clear and bit 0x400
							// set, so it counts as 128, load and misaligned load.
							if ((execution.VXExtendedOpcode & 0x10) != 0) {
								AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
								break;
							}
							// vcfour
							if ((execution.VXExtendedOpcode & 0x033) == 0x003) {
								AddIMix(execution, StatisticsCounter.Vmx128Instructions);
								if ((execution.VXExtendedOpcode & 0x100) == 0) {
									AddIMix(execution, StatisticsCounter.VmxLoadInstructions);
									if ((execution.VXExtendedOpcode & 0x400) != 0)
										AddIMix(execution, StatisticsCounter.VmxMisalignedLoadInstructions);
								}
								else {
									AddIMix(execution, StatisticsCounter.VmxStoreInstructions);
									if ((execution.VXExtendedOpcode & 0x400) != 0)
										AddIMix(execution, StatisticsCounter.VmxMisalignedStoreInstructions);
								}
							}
							break;
					}
					break;
				}

				case 0x5: {
					AddIMix(execution, StatisticsCounter.VmxInstructions);
					AddIMix(execution, StatisticsCounter.Vmx128Instructions);
					// Primary 5 with both bits 0x200 and 0x10 clear goes to the vperm branch.
					// Otherwise VX & 0x3d0 picks the class, and the 24 listed values cover every
					// masked value that passes this test.
					if ((execution.VXExtendedOpcode & 0x210) != 0) {
						switch (execution.VXExtendedOpcode & 0x3d0) {
							case 0x200:
							case 0x240:
							case 0x280:
							case 0x2c0:
							case 0x300:
							case 0x340:
							case 0x380:
							case 0x3c0:
								AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
								break;

							case 0x010:
							case 0x050:
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								break;

							case 0x090:
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxMulInstructions);
								break;

							case 0x0d0:
							case 0x110:
							case 0x150:
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxMaddInstructions);
								break;

							case 0x190:
							case 0x1d0:
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxMsumInstructions);
								break;

							case 0x210:
							case 0x250:
							case 0x290:
							case 0x2d0:
							case 0x310:
							case 0x350:
							case 0x390:
							case 0x3d0:
								AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
								break;

						}
					}
					else {
						AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
						AddIMix(execution, StatisticsCounter.VmxVpermInstructions);
					}
					break;
				}
				case 0x6: {
					AddIMix(execution, StatisticsCounter.VmxInstructions);
					AddIMix(execution, StatisticsCounter.Vmx128Instructions);
					// With bit 0x10 clear, four exact values of VX & 0x7f0 are permutes. All
					// others are sorted by VX & 0x3d0, and masked values not listed add only the
					// two counters above.
					if ((execution.VXExtendedOpcode & 0x010) == 0) {
						switch (execution.VXExtendedOpcode & 0x7f0) {
							case 0x380:
							case 0x3c0:
							case 0x7a0:
							case 0x7e0:
								AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
								break;
							
							default:
								switch (execution.VXExtendedOpcode & 0x3d0) {
									case 0x000:
									case 0x080:
									case 0x100:
									case 0x180:
										AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
										AddIMix(execution, StatisticsCounter.VmxCompareInstructions);
										break;

									case 0x040:
									case 0x0c0:
									case 0x140:
									case 0x1c0:
										AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
										AddIMix(execution, StatisticsCounter.VmxCompareInstructions);
										AddIMix(execution, StatisticsCounter.VmxCompareRecordingInstructions);
										break;

									case 0x200:
									case 0x240:
										AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
										AddIMix(execution, StatisticsCounter.VmxCompareInstructions);
										// The shared case tests the masked value again so that
										// only 0x240 adds the recording counter.
										if ((execution.VXExtendedOpcode & 0x3d0) == 0x240)
											AddIMix(execution, StatisticsCounter.VmxCompareRecordingInstructions);
										break;

									case 0x280:
									case 0x2c0:
										AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
										break;

									case 0x300:
									case 0x340:
										AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
										break;
								}
								break;
						}
					}
					else {
						// With bit 0x10 set, exact values of VX & 0x7f0 are checked first. The
						// default then tries three masks in order, so a value matching 0x610 under
						// mask 0x730 is never tested against the later masks.
						switch (execution.VXExtendedOpcode & 0x7f0) {
							case 0x230:
							case 0x270:
							case 0x2b0:
							case 0x2f0:
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxConvertInstructions);
								break;

							case 0x330:
							case 0x370:
							case 0x3b0:
							case 0x3f0:
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxRoundInstructions);
								break;

							case 0x630:
								// vcfour
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxResInstructions);
								break;

							case 0x670:
								// vcfour
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxRsqrteInstructions);
								break;

							case 0x6b0:
								// vcfour
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxExpteInstructions);
								break;

							case 0x6f0:
								// vcfour
								AddIMix(execution, StatisticsCounter.VmxFloatInstructions);
								AddIMix(execution, StatisticsCounter.VmxLogeInstructions);
								break;

							case 0x730:
							case 0x770:
								AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
								break;

							case 0x7f0:
								AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
								AddIMix(execution, StatisticsCounter.VmxD3DFormatInstructions);
								// Bits 18 to 20 of the opcode are tested; values 3 and 5 also add
								// the float16 counter.
								switch ((execution._Opcode >> 18) & 0x7) {
									case 0x3:
									case 0x5:
										AddIMix(execution, StatisticsCounter.VmxD3DFloat16Instructions);
										break;
								}
								break;

							default:
								if ((execution.VXExtendedOpcode & 0x730) == 0x610) {
									AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
									AddIMix(execution, StatisticsCounter.VmxD3DFormatInstructions);
									switch ((execution._Opcode >> 18) & 0x7) {
										case 0x3:
										case 0x5:
											AddIMix(execution, StatisticsCounter.VmxD3DFloat16Instructions);
											break;
									}
								}
								else if ((execution.VXExtendedOpcode & 0x730) == 0x710) {
									AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
									AddIMix(execution, StatisticsCounter.VmxVrlimiInstructions);
								}
								else if ((execution.VXExtendedOpcode & 0x630) == 0x210) {
									AddIMix(execution, StatisticsCounter.VmxPermuteInstructions);
									AddIMix(execution, StatisticsCounter.VmxVpermInstructions);
								}
								else {
									switch (execution.VXExtendedOpcode & 0x3d0) {
										case 0x050:
										case 0x0d0:
										case 0x150:
										case 0x1d0:
											AddIMix(execution, StatisticsCounter.VmxSimpleInstructions);
											break;
									}
								}
								break;
						}
					}
					break;
				}
				case 0x1f: {
					// VX & 0x7fe equals the extended opcode shifted left by one. Extended 519
					// gives 0x40e and counts as a misaligned load; extended 135 gives 0x10e and
					// counts as a store. Values not listed add nothing.
					switch (execution.VXExtendedOpcode & 0x7fe) {
						// DXN opcodes that overlap VMX opcode-space
						case 0x00c:
						case 0x00e:
						case 0x04c:
						case 0x04e:
						case 0x08e:
						case 0x0ce:
						case 0x2ce:
							AddIMix(execution, StatisticsCounter.VmxInstructions);
							AddIMix(execution, StatisticsCounter.VmxLoadInstructions);
							break;
						
						case 0x40e:
						case 0x44e:
						case 0x60e:
						case 0x64e:
							AddIMix(execution, StatisticsCounter.VmxInstructions);
							AddIMix(execution, StatisticsCounter.VmxLoadInstructions);
							AddIMix(execution, StatisticsCounter.VmxMisalignedLoadInstructions);
							break;

						case 0x10e:
						case 0x14e:
						case 0x18e:
						case 0x1ce:
						case 0x3ce:
							AddIMix(execution, StatisticsCounter.VmxInstructions);
							AddIMix(execution, StatisticsCounter.VmxStoreInstructions);
							break;

						case 0x50e:
						case 0x54e:
						case 0x70e:
						case 0x74e:
							AddIMix(execution, StatisticsCounter.VmxInstructions);
							AddIMix(execution, StatisticsCounter.VmxStoreInstructions);
							AddIMix(execution, StatisticsCounter.VmxMisalignedStoreInstructions);
							break;						
					}
					break;
				}
			}
		}

		/// <summary>
		/// Reads one word through RawReader and reverses its byte order, so 0x11223344 becomes
		/// 0x44332211. On failure rData is left unchanged and false is returned, and every caller
		/// passes that false upward.
		/// </summary>
		bool InternalRead4Bytes(ref uint rData, bool codeBytes) {
			UInt32 data = 0;
			if (!_reader.GetNextData(ref data)) return false;

			rData = ((data & 0xff) << 24) | ((data & 0xff00) << 8) | ((data & 0xff0000) >> 8) | ((data & 0xff000000) >> 24);
			return true;
		}

		/// <summary>
		/// Reads one byte-swapped word outside instruction decoding; unlike the helpers below it
		/// does not change _TraceReadsRequired.
		/// </summary>
		internal bool Read4GenericBytes(ref UInt32 rData) {
			return InternalRead4Bytes(ref rData, false);
		}

		bool ReadOpcode(ref UInt32 rData) {
			return InternalRead4Bytes(ref rData, true);
		}

		/// <summary>
		/// Replaces _Address with the address from the trace, so the next ReadInstruction decodes
		/// there instead of at the sequential address, and records it in _BranchTargets. The read
		/// kind is set before reading so cached executions replay this same read.
		/// </summary>
		internal bool ReadInstructionAddress() {
			_TraceReadsRequired = TraceReadsRequired.InstructionAddress;
			if (!InternalRead4Bytes(ref _Address, false)) return false;
			_BranchTargets[_Address] = true;
			return true;
		}

		/// <summary>
		/// Each of these helpers sets _TraceReadsRequired to its own kind before reading;
		/// ReadInstruction copies the final value onto the execution.
		/// </summary>
		bool ReadDataAddress(InstructionExecution instruction) {
			_TraceReadsRequired = TraceReadsRequired.DataAddress;
			return InternalRead4Bytes(ref instruction._MemAccess._Address, false);
		}

		/// <summary>
		/// Size comes before address in the trace. A failure on the size word returns before the
		/// address is touched.
		/// </summary>
		bool ReadSizeAndDataAddress(InstructionExecution instruction) {
			_TraceReadsRequired = TraceReadsRequired.SizeAndDataAddress;
			if (!InternalRead4Bytes(ref instruction._MemAccess._Size, false)) return false;
			return InternalRead4Bytes(ref instruction._MemAccess._Address, false);
		}

		/// <summary>
		/// Consumes one trace word for this instruction without storing it anywhere.
		/// </summary>
		bool ReadAndDiscard() {
			_TraceReadsRequired = TraceReadsRequired.Discard;
			UInt32 tempValue = 0u;
			return InternalRead4Bytes(ref tempValue, false);
		}

		/// <summary>
		/// Clears the low three bits, so 0x80001237 becomes 0x80001230.
		/// </summary>
		bool ReadMaskedAddress(InstructionExecution instruction) {
			_TraceReadsRequired = TraceReadsRequired.MaskedAddress;
			UInt32 tempValue = 0u;
			if (!InternalRead4Bytes(ref tempValue, false)) return false;
			tempValue &= ~0x7u;
			instruction._MemAccess._Address = tempValue;
			return true;
		}

		/// <summary>
		/// Clears the low four bits to a 16-byte boundary, so 0x8000123F becomes 0x80001230.
		/// </summary>
		bool ReadVMXAddress(InstructionExecution instruction) {
			_TraceReadsRequired = TraceReadsRequired.VMXAddress;
			UInt32 tempValue = 0u;
			if (!InternalRead4Bytes(ref tempValue, false)) return false;
			tempValue &= ~0xFu;
			instruction._MemAccess._Address = tempValue;
			return true;
		}

		/// <summary>
		/// Appends to the execution's mix list, so several counters accumulate for one instruction
		/// as the nested checks run.
		/// </summary>
		static void AddIMix(InstructionExecution instruction, StatisticsCounter newMix) {
			instruction._InstructionMixes.Add(newMix);
		}

		/// <summary>
		/// Maps the conditional-branch BO field to a prediction mode through a two-bit value A,
		/// taken from different bits depending on which of bits 0x10 and 0x04 is set. BO 0x0C gives
		/// BO &amp; 0x14 = 0x04 and A = 0, Dynamic; BO 0x0E gives A = 2, staticNever; BO 0x19 gives
		/// BO &amp; 0x14 = 0x10 and A = (0x8 &gt;&gt; 2) | 1 = 3, staticAlways. With both bits
		/// clear A stays 0, Dynamic.
		/// </summary>
		static BranchPredictionModes GetBranchPredictMode(uint boField) {
			uint A = 0;
			if ((boField & 0x14) == 0x10)
				A = ((boField & 0x8) >> 2) | (boField & 0x1);

			if ((boField & 0x14) == 0x04)
				A = boField & 0x3;

			if (A == 0)
				return BranchPredictionModes.Dynamic;
			else if (A == 0x2)
				return BranchPredictionModes.staticNever;
			else
				return BranchPredictionModes.staticAlways;
		}

		enum LeftRightRegular {
			LRR_Right = 0,
			LRR_Left = 1,
			LRR_Regular = 2
		}

		/// <summary>
		/// Extracts bits 16 to 20. For 0x38600001 it gives 0x3860 &amp; 0x1F = 0, so that addi is
		/// categorized as li.
		/// </summary>
		static uint FIELDA(uint x) { return ((x >> 16) & 0x1F); }

		/// <summary>
		/// Decodes one instruction at _Address into execution and consumes its trace words. Returns
		/// false as soon as a word cannot be read, and throws BadTraceException for a zero opcode
		/// or an out-of-range address. traceOpcodeCache may be null; opcodeMap is used only when
		/// the opcode came from the cache, and must then be non-null.
		/// </summary>
		internal bool ReadInstruction(InstructionExecution execution, TraceOpcodeCache traceOpcodeCache, IDictionary<UInt32, Instruction> opcodeMap) {
			var opcode = 0u;

			bool cached = false;
			// On a cache hit no word is consumed from the stream for the opcode.
			if (null == traceOpcodeCache || !traceOpcodeCache.GetFromCache(_Address, ref opcode)) {
				if (!ReadOpcode(ref opcode)) return false;
			}
			else cached = true;

			if (0u == opcode) { 
                var message = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            		"Corrupt trace file: illegal opcode 0x{0:x8}", opcode);

				throw new BadTraceException(message);
			}

			// Only addresses from 0x80000000 through 0x9FFFFFFF pass, plus the single value
			// 0xFFFFFFFC; 0x7FFFFFFC and 0xA0000000 are both rejected. Because _Address starts at
			// zero, an address must be supplied before the first call.
			if ((_Address < 0x80000000u || _Address >= 0xA0000000u) && _Address != 0xFFFFFFFCu) {
                var message = string.Format(System.Globalization.CultureInfo.CurrentCulture,
    				"Corrupt trace file: illegal instruction address 0x{0:x8}", _Address);

				throw new BadTraceException(message);
			}

			// Runs only after both checks, so only validated opcodes are stored, whether freshly
			// read or taken from the cache.
			if (null != traceOpcodeCache) traceOpcodeCache.AddToCache(_Address, opcode);

			Instruction cachedInstruction;
			// Fast path: with a cached opcode and an Instruction already decoded for this address,
			// decoding is skipped and only that Instruction's recorded trace read is replayed.
			// Here only the address, memory address and size of execution are set; its other
			// fields keep whatever values they already held.
			if (cached && opcodeMap.TryGetValue(_Address, out cachedInstruction)) {
				execution._Address = _Address;
				_Address += 4;
				// Cleared before the replayed read, so kinds that carry no data address leave zero
				// rather than a stale value.
				execution._MemAccess._Address = 0u;
				execution._MemAccess._Size = cachedInstruction._MemAccess._Size;
				// None, or any kind not listed, reads no further word.
				switch (cachedInstruction._TraceReadsRequired) {
					case TraceReadsRequired.InstructionAddress:
						if (!ReadInstructionAddress()) return false;
						break;

					case TraceReadsRequired.DataAddress:
						if (!ReadDataAddress(execution)) return false;
						break;
					
					case TraceReadsRequired.SizeAndDataAddress:
						if (!ReadSizeAndDataAddress(execution)) return false;
						break;

					case TraceReadsRequired.Discard:
						if (!ReadAndDiscard()) return false;
						break;

					case TraceReadsRequired.MaskedAddress:
						if (!ReadMaskedAddress(execution)) return false;
						break;

					case TraceReadsRequired.VMXAddress:
						if (!ReadVMXAddress(execution)) return false;
						break;
				}
				return true;
			}

			// Slow path: the execution is reset and the read kind cleared, so an instruction that
			// needs no extra word ends with None.
			execution.Reset();
			execution._Address = _Address;
			execution._Opcode = opcode;
			// Sets the sequential next address; branch-like cases below overwrite it through
			// ReadInstructionAddress.
			_Address += 4;
			_TraceReadsRequired = TraceReadsRequired.None;

			{ // Log instruction
				// Three views of the opcode: the top six bits, bits 1 to 10, and the low eleven
				// bits. For 0x7C0802A6 they give primary 0x1F, extended 0x2A6 >> 1 = 339, and VX
				// 0x2A6.
				execution.PrimaryOpcode = opcode >> 26;
				execution.ExtendedOpcode = (opcode & 0x7FE) >> 1;
				execution.VXExtendedOpcode = opcode & 0x7FF;

				// Two exact opcode values are counted as Callcap before any field-based
				// classification.
				if (0x7DAD6B78u == opcode || 0x7DCE7378u == opcode)
					AddIMix(execution, StatisticsCounter.CallcapInstructions);

				// Each path below calls at most one read helper, so _TraceReadsRequired ends
				// holding the one extra read this instruction needs.
				switch (execution.PrimaryOpcode) {
					case 0x2:
					case 0x3:
						// twi
						if (!ReadInstructionAddress()) return false;
						break;

					case 0x4:
						VmxOpcodes(execution);

						// opcode & 0x7F3 picks the primary-4 forms that access memory; the listed
						// values read an address rounded down to 16 bytes.
						switch (opcode & 0x7F3) {
							case 0x083:
							case 0x0C3:
							case 0x2C3:
							case 0x403:
							case 0x443:
							case 0x603:
							case 0x643:
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								if (!ReadVMXAddress(execution)) return false;
								break;

							case 0x183:
							case 0x1C3:
							case 0x3C3:
							case 0x503:
							case 0x543:
							case 0x703:
							case 0x743:
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								if (!ReadVMXAddress(execution)) return false;
								break;
						}
						// Size is set to 16 for every primary-4 instruction, with or without a
						// memory access.
						execution._MemAccess._Size = 16;
						break;

					case 0x5:
					case 0x6:
						VmxOpcodes(execution);
						break;

					case 0x7: // mulli
						AddIMix(execution, StatisticsCounter.IntMulInstructions);
						execution._Category = InstructionCategory.imul;
						break;

					case 0xe: // addi
						execution._Category = InstructionCategory.addi;
						if (FIELDA(opcode) == 0)
							execution._Category = InstructionCategory.li;
						break;

					case 0xf: // addis
						execution._Category = InstructionCategory.addis;
						if (FIELDA(opcode) == 0) {
							execution._Category = InstructionCategory.lis;
							AddIMix(execution, StatisticsCounter.LisInstructions);
						}
						break;

					case 0x10: // bc
						AddIMix(execution, StatisticsCounter.BranchInstructions);
						{
							var BO = (opcode >> 21) & 0x1f;

							// BO is bits 21 to 25. When both bits 0x10 and 0x04 are set the branch
							// is unconditional and gets no prediction mode.
							if ((BO & 0x14) != 0x14) { // conditional branch
								AddIMix(execution, StatisticsCounter.ConditionalBranchInstructions);
								execution._BranchPredictionMode = GetBranchPredictMode(BO);
							}
						}
						execution._Category = InstructionCategory.branch;

						// The low opcode bit marks a linking branch, recorded as a function call.
						if ((execution._Opcode & 1) != 0)
							execution._IsFunctionCall = true;

						// The trace stores the address executed next, which becomes _Address and a
						// branch target.
						if (!ReadInstructionAddress()) return false;
						break;

					case 0x11: // sc
						AddIMix(execution, StatisticsCounter.SystemCallInstructions);
						execution._Category = InstructionCategory.sc;
						// The address after the system call is also taken from the trace.
						if (!ReadInstructionAddress()) return false;
						break;

					case 0x12: // bx
						AddIMix(execution, StatisticsCounter.BranchInstructions);
						execution._Category = InstructionCategory.branch;

						if ((execution._Opcode & 1) != 0)
							execution._IsFunctionCall = true;

						if (!ReadInstructionAddress()) return false;
						break;
					
					// 0x10 is flagged as a function return and 0x210 as a branch to CTR, and both
					// share the branch handling. An 0x10 form with the low bit set is flagged as
					// both return and call.
					case 0x13:
						switch (execution.ExtendedOpcode) {
							case 0x10:
							case 0x210:
								if (0x10 == execution.ExtendedOpcode)
									execution._IsFunctionReturn = true;

								AddIMix(execution, StatisticsCounter.BranchInstructions);
								{
									var BO = (opcode >> 21) & 0x1f;

									if ((BO & 0x14) != 0x14) { // conditional branch
										AddIMix(execution, StatisticsCounter.ConditionalBranchInstructions);
										execution._BranchPredictionMode = GetBranchPredictMode(BO);
									}
								}
								execution._Category = InstructionCategory.branch;

								if (0x210 == execution.ExtendedOpcode) {
									execution._IsBranchToCtr = true;
									AddIMix(execution, StatisticsCounter.BctrInstructions);
								}

								if ((execution._Opcode & 1) != 0)
									execution._IsFunctionCall = true;
								
								if (!ReadInstructionAddress()) return false;
								break;

							// These extended opcodes add no counters but still take the next
							// address from the trace.
							case 0x4:
							case 0x12:
							case 0x32:
							case 0x33:
							case 0x44:
							case 0x52:
								if (!ReadInstructionAddress()) return false;
								break;
						}
						break;

					case 0x17:
						// srawi
						AddIMix(execution, StatisticsCounter.SrawInstructions);
						execution._Category = InstructionCategory.sraw;
						break;

					// Bits 1 to 4 equal to 8 or 9 are counted with the shift-right-algebraic
					// group.
					case 30: // rldicl
						switch ((opcode >> 1) & 0xF) {
							case 8:
							case 9:
								AddIMix(execution, StatisticsCounter.SrawInstructions);
								execution._Category = InstructionCategory.sraw;
								break;
						}
						break;

					case 0x1F:
						// Many cases here add counters and then goto a shared case that sets the
						// memory access, so the shared case's size and category apply to all of
						// them.
						switch (execution.ExtendedOpcode) {
							case 4:
							case 36:
								if (!ReadInstructionAddress()) return false;
								break;

							case 9:
							case 11:
							case 73:
							case 75:
							case 107:
							case 233:
							case 235:
							case 239:
							case 521:
							case 523:
							case 585:
							case 587:
							case 619:
							case 745:
							case 747:
								AddIMix(execution, StatisticsCounter.IntMulInstructions);
								execution._Category = InstructionCategory.imul;
								break;

							case 331:
							case 363:
							case 457:
							case 459:
							case 489:
							case 491:
							case 843:
							case 875:
							case 969:
							case 971:
							case 1001:
							case 1003:
								AddIMix(execution, StatisticsCounter.IntDivInstructions);
								execution._Category = InstructionCategory.idiv;
								break;

							case 24:
							case 27:
							case 536:
							case 539:
							case 792:
							case 794:
								AddIMix(execution, StatisticsCounter.SrawInstructions);
								execution._Category = InstructionCategory.sraw;
								break;

							case 266:
								execution._Category = InstructionCategory.@add;
								break;

							case 6:
							case 38:
								// Extended 6 and 38 only add vector counters; no trace word is
								// read.
								VmxOpcodes(execution);
								break;

							case 103:
							case 359:
							case 519:
							case 551:
							case 775:
							case 807:
								VmxOpcodes(execution);
								// Vector indexed forms: counters from VmxOpcodes, then a
								// 16-byte-aligned address and a size of 16.
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								if (!ReadVMXAddress(execution)) return false;
								execution._MemAccess._Size = 16;
								break;

							case 231:
							case 487:
							case 647:
							case 679:
							case 903:
							case 935:
								VmxOpcodes(execution);
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								if (!ReadVMXAddress(execution)) return false;
								execution._MemAccess._Size = 16;
								break;

							// Size and address both come from the trace, size first.
							case 533:
							case 565:
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								if (!ReadSizeAndDataAddress(execution)) return false;
								break;

							case 661:
							case 693:
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								if (!ReadSizeAndDataAddress(execution)) return false;
								break;

							// Size comes from bits 11 to 15 of the opcode, with 0 meaning 32: a
							// field of 12 gives 12 bytes, a field of 0 gives 32.
							case 597:
							case 629:
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								execution._MemAccess._Size = (opcode >> 11) & 0x1F;
								if (execution._MemAccess._Size == 0)
									execution._MemAccess._Size = 32;
								if (!ReadDataAddress(execution)) return false;
								break;

							case 725:
							case 757:
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								execution._MemAccess._Size = (opcode >> 11) & 0x1F;
								if (execution._MemAccess._Size == 0)
									execution._MemAccess._Size = 32;
								if (!ReadDataAddress(execution)) return false;
								break;

							// Extended 7 adds its vector counters first and then takes the 1-byte
							// read of case 87; 39, 71, 135, 167 and 199 follow the same pattern
							// with their own shared cases.
							case 7:
								VmxOpcodes(execution);
								goto case 87;

							case 87:
							case 119:
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								execution._MemAccess._Size = 1;
								if (!ReadDataAddress(execution)) return false;
								break;

							case 39:
								VmxOpcodes(execution);
								goto case 279;

							case 279:
							case 311:
							case 343:
							case 375:
							case 790:
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								execution._MemAccess._Size = 2;
								if (!ReadDataAddress(execution)) return false;
								break;

							// Extended 20 counts as larx and then takes the 4-byte read; 84 does
							// the same into the 8-byte read.
							case 20:
								AddIMix(execution, StatisticsCounter.LarxInstructions);
								goto case 23;

							case 535:
							case 567:
								AddIMix(execution, StatisticsCounter.FloatInstructions);
								goto case 23;

							case 71:
								VmxOpcodes(execution);
								goto case 23;

							case 23:
							case 55:
							case 341:
							case 373:
							case 534:
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								execution._MemAccess._Size = 4;
								if (!ReadDataAddress(execution)) return false;
								break;

							case 84:
								AddIMix(execution, StatisticsCounter.LarxInstructions);
								goto case 21;

							case 599:
							case 631:
								AddIMix(execution, StatisticsCounter.FloatInstructions);
								goto case 21;

							case 21:
							case 53:
								execution._MemAccess._Category = MemoryAccessCategory.Read;
								execution._MemAccess._Size = 8;
								if (!ReadDataAddress(execution)) return false;
								break;

							case 135:
								VmxOpcodes(execution);
								goto case 215;

							case 215:
							case 247:
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								execution._MemAccess._Size = 1;
								if (!ReadDataAddress(execution)) return false;
								break;

							case 167:
								VmxOpcodes(execution);
								goto case 407;

							case 407:
							case 439:
							case 918:
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								execution._MemAccess._Size = 2;
								if (!ReadDataAddress(execution)) return false;
								break;

							// Extended 150 counts as stcx before the 4-byte write; 214 does the
							// same before the 8-byte write.
							case 150:
								AddIMix(execution, StatisticsCounter.StcxInstructions);
								goto case 151;

							case 663:
							case 695:
							case 983:
								AddIMix(execution, StatisticsCounter.FloatInstructions);
								goto case 151;

							case 199:
								VmxOpcodes(execution);
								goto case 151;

							case 151:
							case 183:
							case 662:
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								execution._MemAccess._Size = 4;
								if (!ReadDataAddress(execution)) return false;
								break;

							case 214:
								AddIMix(execution, StatisticsCounter.StcxInstructions);
								goto case 149;

							case 727:
							case 759:
								AddIMix(execution, StatisticsCounter.FloatInstructions);
								goto case 149;

							case 149:
							case 181:
								execution._MemAccess._Category = MemoryAccessCategory.Write;
								execution._MemAccess._Size = 8;
								if (!ReadDataAddress(execution)) return false;
								break;

							// These read one trace word and discard it; no memory access is
							// recorded.
							case 306:
							case 338:
							case 370:
							case 434:
							case 466:
							case 470:
							case 498:
							case 566:
							case 886:
								if (!ReadAndDiscard()) return false;
								break;

							// Cache-block operations: size is fixed at 128 and the address has its
							// low three bits cleared. Extended 1014 is categorized Zero, the rest
							// Touch.
							case 54:
							case 246:
							case 278:
							case 1014:
							{
								if (execution.ExtendedOpcode == 1014)// dcbz
									execution._MemAccess._Category = MemoryAccessCategory.Zero;
								else
									execution._MemAccess._Category = MemoryAccessCategory.Touch;
								execution._MemAccess._Size = 128;
								if (!ReadMaskedAddress(execution)) return false;
								break;
							}

							// Same 128-byte size and masked address as above, categorized Flush.
							case 86:
							case 982:
								execution._MemAccess._Category = MemoryAccessCategory.Flush;
								execution._MemAccess._Size = 128;
								if (!ReadMaskedAddress(execution)) return false;
								break;
						}
						break;

					case 0x22:
					case 0x23:
						execution._MemAccess._Category = MemoryAccessCategory.Read;
						execution._MemAccess._Size = 1;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 0x28:
					case 0x29:
					case 0x2A:
					case 0x2B:
						execution._MemAccess._Category = MemoryAccessCategory.Read;
						execution._MemAccess._Size = 2;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 0x30:
					case 0x31:
					case 0x21:
					case 0x20:
						execution._MemAccess._Category = MemoryAccessCategory.Read;
						execution._MemAccess._Size = 4;

						// Within this group only 0x30 and 0x20 set a category; 0x31 and 0x21 keep
						// the category left by Reset.
						switch (opcode >> 26) {
							case 0x30: // lfs
								execution._Category = InstructionCategory.lfs;
								break;

							case 0x20: // lwz
								execution._Category = InstructionCategory.lwz;
								break;
						}

						if (!ReadDataAddress(execution)) return false;
						break;

					// Primaries 50, 52, 36 and 54 set a category and then jump to the shared
					// memory case of the same size and direction.
					case 50:
						execution._Category = InstructionCategory.lfd;
						goto case 51;

					case 51:
						execution._MemAccess._Category = MemoryAccessCategory.Read;
						execution._MemAccess._Size = 8;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 38:
					case 39:
						execution._MemAccess._Category = MemoryAccessCategory.Write;
						execution._MemAccess._Size = 1;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 44:
					case 45:
						execution._MemAccess._Category = MemoryAccessCategory.Write;
						execution._MemAccess._Size = 2;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 52:
						execution._Category = InstructionCategory.stfs;
						goto case 53;

					case 36:
						execution._Category = InstructionCategory.stw;
						goto case 53;

					case 37:
					case 53:
						execution._MemAccess._Category = MemoryAccessCategory.Write;
						execution._MemAccess._Size = 4;
						if (!ReadDataAddress(execution)) return false;
						break;
				
					case 54:
						execution._Category = InstructionCategory.stfd;
						goto case 55;

					case 55:
						execution._MemAccess._Category = MemoryAccessCategory.Write;
						execution._MemAccess._Size = 8;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 46:
						execution._MemAccess._Category = MemoryAccessCategory.Read;
						// Size is (32 - bits 21 to 25) * 4: a field of 29 gives 12 bytes, a field
						// of 0 gives 128.
						execution._MemAccess._Size = (32 - ((opcode >> 21) & 0x1f)) * 4;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 47:
						execution._MemAccess._Category = MemoryAccessCategory.Write;
						execution._MemAccess._Size = (32 - ((opcode >> 21) & 0x1f)) * 4;
						if (!ReadDataAddress(execution)) return false;
						break;

					case 58:
						execution._MemAccess._Category = MemoryAccessCategory.Read;
						execution._MemAccess._Size = 8; // ld	
						if (!ReadDataAddress(execution)) return false;
						break;

					case 62:
						execution._MemAccess._Category = MemoryAccessCategory.Write;
						execution._MemAccess._Size = 8; // std
						if (!ReadDataAddress(execution)) return false;
						break;

					// Primary 63 adds its specific counters and then always continues into the
					// primary-59 handling.
					case 63:
						switch (execution.ExtendedOpcode) {
							case 0x00: // fcmpu
							case 0x20: // fcmpo
								AddIMix(execution, StatisticsCounter.FcmpInstructions);
								execution._Category = InstructionCategory.fcmp;
								break;

							case 0x0C:
								AddIMix(execution, StatisticsCounter.FrspInstructions);
								break;

							case 0x0E:
							case 0x0F:
							case 0x32E:
							case 0x32F:
							case 0x34E:
								AddIMix(execution, StatisticsCounter.FconvertInstructions);
								break;

							case 0x28:
								AddIMix(execution, StatisticsCounter.FnegInstructions);
								break;

							case 0x48:
								AddIMix(execution, StatisticsCounter.FmrInstructions);
								break;

							case 0x88:
							case 0x108:
								AddIMix(execution, StatisticsCounter.FabsInstructions);
								break;

							case 0x26:
							case 0x40:
							case 0x46:
							case 0x86:
							case 0x247:
							case 0x2c7:
								AddIMix(execution, StatisticsCounter.FmoveSpecialInstructions);
								break;
						}
						goto case 59;

					case 59:
						AddIMix(execution, StatisticsCounter.FloatInstructions);
						AddIMix(execution, StatisticsCounter.FloatMathInstructions);

						// The low five bits of the extended opcode pick the arithmetic kind, so
						// both 0x12 and 0x32 count as divide.
						switch (execution.ExtendedOpcode & 0x1F) {
							case 0x12:
								AddIMix(execution, StatisticsCounter.FdivInstructions);
								execution._Category = InstructionCategory.fdiv;
								break;

							case 0x14:
							case 0x15:
								AddIMix(execution, StatisticsCounter.FaddInstructions);
								break;

							case 0x16:
								AddIMix(execution, StatisticsCounter.FsqrtInstructions);
								execution._Category = InstructionCategory.fsqrt;
								break;

							case 0x17:
								AddIMix(execution, StatisticsCounter.FselInstructions);
								break;

							case 0x18:
								// Of the values with low bits 0x18 and 0x1A, only the exact
								// extended values 24 and 26 are counted.
								if (execution.ExtendedOpcode == 24)
									AddIMix(execution, StatisticsCounter.FresInstructions); // f_rform
								break;

							case 0x1A:
								if (execution.ExtendedOpcode == 26)
									AddIMix(execution, StatisticsCounter.FrsqrteInstructions); // f_bform
								break;

							case 0x19:
								AddIMix(execution, StatisticsCounter.FmulInstructions);
								break;

							case 0x1C:
							case 0x1D:
							case 0x1E:
							case 0x1F:
								AddIMix(execution, StatisticsCounter.FmaddInstructions);
								// Only primary 63 adds the double-precision counter.
								if (execution.PrimaryOpcode == 0x3F)
									AddIMix(execution, StatisticsCounter.FmaddDoubleInstructions);
								break;
						}
						break;
				}

				// A second pass over the primary opcode adds the float counter for primaries 48 to
				// 55, on top of any memory access set above.
				switch (execution.PrimaryOpcode) {
					case 48:
					case 49:
					case 50:
					case 51:
					case 52:
					case 53:
					case 54:
					case 55:
						AddIMix(execution, StatisticsCounter.FloatInstructions);
						break;
				}
			}

			// Records which read this instruction needed, so the fast path in a later call can
			// replay it for the same address.
			execution._TraceReadsRequired = _TraceReadsRequired;
			return true;
		}

		/// <summary>
		/// Created in the constructor; this class only resets its counts.
		/// </summary>
		internal Statistics _Statistics;
		/// <summary>
		/// Address of the next instruction to decode: advanced by 4 after each instruction and
		/// replaced by every ReadInstructionAddress.
		/// </summary>
		internal UInt32 _Address;
		RawReader _reader;
		/// <summary>
		/// Used as a set: every address read by ReadInstructionAddress is stored with value true,
		/// including those read after non-branch cases such as sc.
		/// </summary>
		internal Dictionary<UInt32, bool> _BranchTargets;
		/// <summary>
		/// Kind of the most recent extra read; reset to None at the start of each full decode.
		/// </summary>
		TraceReadsRequired _TraceReadsRequired = TraceReadsRequired.None;

		/// <summary>
		/// Each nonzero value names one read helper, and the fast path in ReadInstruction maps the
		/// value back to that helper; None means no extra word.
		/// </summary>
		internal enum TraceReadsRequired : int {
        	None = 0x0,
        	InstructionAddress = 0x1,
        	DataAddress = 0x2,
        	SizeAndDataAddress = 0x3,
        	Discard = 0x4,
        	MaskedAddress = 0x5,
        	VMXAddress = 0x6,
        }		
	}

}
