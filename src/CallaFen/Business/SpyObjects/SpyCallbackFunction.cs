/*
 * Builds a trace file from spy records passed one at a time to ToCallbackFunction, keeping
 * per-trace state across calls in six parallel slots: header, event count, sample buffer and file
 * offset. Header records are parsed into a slot, and a big-endian header turns on byte swapping
 * for all later chunks. Timestamp events are written straight to the file, while measure and RF
 * samples are buffered until the header's count is reached and then written with their header. The
 * SpyEvents header is first written as a placeholder and rewritten in place once its event count
 * is known. Optional decoding turns spy events into CCharEvent characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MPModel.Enums;
using MPModel.Exceptions;
using MPModel.Tools.ExtensionMethods;
using MPSDK.Tools;
using CallaFen.Business.Enums;
using CallaFen.Business.Interfaces;
using CallaFen.Business.SpyObjects.SpyObjects;
using CHexTools = AlroLix.Conversions.CHexTools;

namespace CallaFen.Business.SpyObjects
{
    public class SpyCallbackFunction : ISpyCallbackFunction
    {
        /// <summary>
        /// Six slots: one for each of the five header types, plus a second slot for a repeated
        /// voltage trace.
        /// </summary>
        private const int HeaderNb = 6;
        /// <summary>
        /// Marks a slot whose header has not yet been written to the file.
        /// </summary>
        private const int InitialFilePos = -1;
        /// <summary>
        /// Slot indices into _headers, _total, _events and _filePosition; VoltEventsLog2 receives
        /// the second VoltEvents header of a download.
        /// </summary>
        private const int SpyEventsLog = 0;
        private const int CurrentEventsLog = 1;
        private const int VoltEventsLog = 2;
        private const int ClockEventsLog = 3;
        private const int RfEventsLog = 4;
        private const int VoltEventsLog2 = 5;
        
        //POSITION DES INFORMATION DANS LE TABLEAU data
        private const int TraceTypeOffset = 78;
        //TAILLE DES INFORMATIONS DANS LE HEADER D'UNE TRACE
        private const int IdSize = 4;                                   //chaine
        /// <summary>
        /// WriteHeaderToFile pads the string fields to these widths, and CopyBytesToHeader reads
        /// id, machine, mversion and rfu at exactly these lengths.
        /// </summary>
        private const int MachineSize = 32;                             //chaine
        private const int MversionSize = 32;                            //chaine
        private const int RfuSize = 9;                                  //chaine de bit

        /// <summary>
        /// Latest header per slot; its nevents is the target count for buffered slots and the
        /// running count for the SpyEvents slot.
        /// </summary>
        private readonly CHeader[] _headers;
		/// <summary>
		/// Number of events received per slot since that slot's last header.
		/// </summary>
		private readonly uint[] _total;
        /// <summary>
        /// Set once the first measure block has been written; later blocks are written over the
        /// spare SpyEvents header instead of being appended after it.
        /// </summary>
        private bool _burstMeasureAlreadyReceived;
        /// <summary>
        /// Set by the first VoltEvents header so that a second one goes to VoltEventsLog2.
        /// </summary>
        private bool _burstVoltageAlreadyReceived;
        /// <summary>
        /// Set by the first big-endian header and cleared by none of the shown code, so it governs
        /// every later chunk.
        /// </summary>
        private bool _swap;
        private byte[] _dataReady;
        /// <summary>
        /// Per-slot sample buffers sized from the header, filled across chunks and written in one
        /// piece.
        /// </summary>
        private readonly byte[][] _events;
        /// <summary>
        /// Stream offset of the last SpyEvents header written; that header is rewritten there once
        /// its count is known.
        /// </summary>
        private readonly int[] _filePosition;

        public bool SpyChars { get; set; }
        public CCharEvent[] LastEventSpied { get; set; }

        /// <summary>
        /// Sender taken from the last sender event; it is kept across GetChars calls, so data bytes
        /// at the start of a chunk use the sender set by an earlier chunk.
        /// </summary>
        private CCharEvent.ESender _sender = CCharEvent.ESender.Unknown;

        /// <summary>
        /// Every slot starts with an empty header, a zero count, no buffer and no file position.
        /// </summary>
        public SpyCallbackFunction()
        {
            _burstVoltageAlreadyReceived = false;
            _burstMeasureAlreadyReceived = false;

            _total = new uint[HeaderNb];
            _events = new byte[HeaderNb][];
            _filePosition = new int[HeaderNb];
            for (var i = 0; i < _filePosition.Length; i++)
            {
                _filePosition[i] = InitialFilePos;
            }

            _headers = new CHeader[HeaderNb];
            for (var i = 0; i < _headers.Length; i++)
            {
                _headers[i] = new CHeader();
            }
        }

        /// <summary>
        /// Handles one record. Records must come in stream order, because each header sets the
        /// state used by the data records that follow it. LastEventSpied is cleared on every call,
        /// and the writer is flushed after each handled record.
        /// </summary>
        public void ToCallbackFunction(uint dataType, uint size, byte[] data, BinaryWriter writer)
        {
            //ERROR CONTROL
            if (writer == null)
            {
                throw new InvalidOperationException("Unable to spy. Binary writer was not created.");
            }
            LastEventSpied = null;
            switch (dataType)
            {
                // Rewrites the current SpyEvents header in place with its final count, then
                // appends a copy with a zero count to close the file.
                case (uint)ESpyDataType.EndOfFile:
                    // Exceptions in this branch are printed to the console and not rethrown, so an
                    // end-of-file record never fails the call.
                    try
                    {
                        #region End of file
                        //On met à jour le nombre d'event dans le premier header
                        writer.Seek(_filePosition[SpyEventsLog], SeekOrigin.Begin);
                        WriteHeaderToFile(_headers[SpyEventsLog], writer);
                        //On met à jour le nombre d'event dans le header de la dernière trace récupérée
                        writer.Seek(0, SeekOrigin.End);
                        _headers[SpyEventsLog].nevents = 0;
                        WriteHeaderToFile(_headers[SpyEventsLog], writer);
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                    break;
                case (uint)ESpyDataType.Header: //We are reading a header part of an event
                    #region Headers
                    int headerIndex;
				    // Byte 78 is the type field: it follows id 4, endian 2, version 2, machine 32,
				    // mversion 32, timebase 2 and divider 4 bytes (4+2+2+32+32+2+4 = 78).
				    switch (data[TraceTypeOffset])
                    {
                        case (byte)ESpyHeaderType.SpyEvents:  //SPY EVENTS
                            headerIndex = SpyEventsLog;
                            break;
                        case (byte)ESpyHeaderType.CurrentEvents:  //CURRENT EVENTS
					        headerIndex = CurrentEventsLog;
                            break;
				        case (byte)ESpyHeaderType.VoltEvents:  //VOLT EVENTS
                            // Only the first VoltEvents header uses VoltEventsLog; every later one
                            // reuses VoltEventsLog2 and replaces that slot's previous state.
                            if (_burstVoltageAlreadyReceived)
					        {
						        headerIndex = VoltEventsLog2;
						        break;
					        }
					        headerIndex = VoltEventsLog;
					        _burstVoltageAlreadyReceived = true;
					        break;
                        case (byte)ESpyHeaderType.ClockEvents:  //CLOCK EVENTS
                            headerIndex = ClockEventsLog;
        					break;
				        case (byte)ESpyHeaderType.RfEvents:  //RF EVENTS
					        headerIndex = RfEventsLog;
					        break;
				        default:
					        // Any other type byte aborts with a CMPException before the slot state
					        // changes.
					        throw new CMPException(EErrorCode.InvalidArgument, "CSpyCallbackFunction", "ToCallBackFunction", null, "Unexpected type of trace");
                    }

                    //On empêche l'écriture du header pour la première fois, il est écrit à
                    // la fin du téléchargement
                    if (headerIndex == SpyEventsLog)
                    {

                        // A previous SpyEvents header exists, so it is rewritten at its offset
                        // with the count of events appended after it before returning to the end.
                        if (_filePosition[headerIndex] != InitialFilePos)
                        {
                            //On met à jour le nombre d'event dans le premier header
                            writer.Seek(_filePosition[headerIndex], SeekOrigin.Begin);
                            WriteHeaderToFile(_headers[SpyEventsLog], writer);
                            //On reprend le process de téléchargement pour le events
                            writer.Seek(0, SeekOrigin.End);
                        }
                        // This copy is written before the new bytes are parsed, so it holds the
                        // previous header values, or an empty header the first time. It is
                        // rewritten at this offset later.
                        _filePosition[headerIndex] = (int)writer.BaseStream.Position;
                        WriteHeaderToFile(_headers[headerIndex], writer);
                    }

                    //On conserve le nouveau header dans la variable header, et pas dans les
                    // variables qu'il a déjà
                    CopyBytesToHeader(_headers[headerIndex], data);
                    // Endian can be checked before any swap because both marker values (0x4D4D,
                    // 0x4949) read the same in either byte order.
                    if (_headers[headerIndex].endian == (ushort)ESpyFileFormat.BigEndian)
                    {
                        // Turns on swapping for all later chunks, not only for this trace.
                        _swap = true;
                        SwapHeader(_headers[headerIndex]);
                    }

                    //On prépare les liste de event ayant comme taille ce qui est
                    // déterminé dans le header (4 pour les 32 bits et 2 pour les 16 bits)
                    switch (headerIndex)
                    {
				        // Current, voltage and clock samples take 4 bytes each; for example,
				        // nevents 10 gives a 40-byte buffer.
				        case CurrentEventsLog:
				        case VoltEventsLog:
				        case ClockEventsLog:
				        case VoltEventsLog2:
					        _events[headerIndex] = new byte[_headers[headerIndex].nevents * 4];
					        break;
				        case RfEventsLog:
					        // RF samples take 2 bytes each.
					        _events[headerIndex] = new byte[_headers[headerIndex].nevents * 2];
					        break;
				    }

				    // Restarts this slot's count; for SpyEvents, nevents keeps its parsed value
				    // until the first event chunk replaces it.
				    _total[headerIndex] = 0;
                    #endregion
                    break;
                case (uint)ESpyDataType.Event: //We are reading events of timestamp (both header are 32 bits)
                    #region events 32 bits

                    // Event width depends on the SpyEvents header id: 8 bytes when it equals the
                    // Mp500 display name, otherwise 4. A 64-byte chunk therefore holds 8 or 16
                    // events.
                    var elements64Bits = _headers[SpyEventsLog].id == EHeaderIdentifier.Mp500.GetName();
                    var eventsNumber = elements64Bits ? (int)size / 8 : (int)size / 4;
                    //CONTROL DU SWITCH DE FORMAT BIT POUR L'ENREGISTREMENT DES EVENT
                    _dataReady = _swap ? SwapEvents(data, eventsNumber, elements64Bits) : data;
                    if (SpyChars)
                    {
                        LastEventSpied = GetChars(_dataReady);
                    }

                    // nevents follows the running total, so whichever later step rewrites this
                    // header stores the correct count.
                    _total[SpyEventsLog] += (uint)eventsNumber;
                    _headers[SpyEventsLog].nevents = _total[SpyEventsLog];

                    writer.Write(_dataReady);
                    #endregion
                    break;
				case (uint)ESpyDataType.Measure: //We are reading data of type event (less is not used below)
				case (uint)ESpyDataType.VccMeasure: //We suppose data cannot be send in multiple chunks
                case (uint)ESpyDataType.VccMeasure2://Same as before
                    #region events 16 bits
				    // Measure fills the current slot, VccMeasure the first voltage slot and
				    // VccMeasure2 the second.
				    switch (dataType)
                    {
				        case (uint)ESpyDataType.Measure:
					        headerIndex = CurrentEventsLog;
					        break;
				        case (uint)ESpyDataType.VccMeasure:
					        headerIndex = VoltEventsLog;
					        break;
				        default:
					        headerIndex = VoltEventsLog2;
					        break;
				    }

				    // 4 bytes per sample, so a 16-byte chunk holds 4 samples.
				    eventsNumber = (int)size / 4;	
                    _dataReady = _swap ? SwapEvents32(data,eventsNumber) : data;
				    // Chunks are appended after the samples already buffered and clamped to the
				    // space left. For example, with nevents 10 (40 bytes) and 8 samples received,
				    // a 16-byte chunk copies 8 bytes and the total becomes 12.
				    var currPosition = (int)_total[headerIndex] * 4;
				    var canBeWrittenSize = _events[headerIndex].Length - currPosition;
				    var writeSize = (int)Math.Min(size,canBeWrittenSize); 
                    Buffer.BlockCopy(_dataReady, 0, _events[headerIndex], currPosition, writeSize);
				    // The total counts every sample in the chunk, including clamped ones, so it
				    // can exceed nevents.
				    _total[headerIndex] += (uint)eventsNumber;

				    // Once the buffer is complete, this block's header and samples are written,
				    // then a fresh SpyEvents header is started after them.
				    if (_total[headerIndex] >= _headers[headerIndex].nevents)
                    {
                        // After the first block, seek to the spare SpyEvents header left by the
                        // previous block so that this block replaces it.
                        if (_burstMeasureAlreadyReceived)
					    {
						    //On met à jour le nombre d'event dans le premier header
						    writer.Seek(_filePosition[SpyEventsLog], SeekOrigin.Begin);
					    }

					    WriteHeaderToFile(_headers[headerIndex],writer);
					    writer.Write(_events[headerIndex]);

					    // On the first block only, the SpyEvents header written before it is
					    // rewritten with its event count.
					    if (!_burstMeasureAlreadyReceived)
					    {
						    writer.Seek(_filePosition[SpyEventsLog], SeekOrigin.Begin);
						    WriteHeaderToFile(_headers[SpyEventsLog], writer);
						    _burstMeasureAlreadyReceived = true;
					    }
					    writer.Seek(0, SeekOrigin.End);


					    // Starts a new SpyEvents header after the block, holding the last count
					    // until it is rewritten, and counts its events from zero.
					    _filePosition[SpyEventsLog] = (int)writer.BaseStream.Position;
					    WriteHeaderToFile(_headers[SpyEventsLog], writer);
					    _total[SpyEventsLog] = 0;
					    _headers[SpyEventsLog].nevents = 0;
				    }
                    #endregion
				    break;
				case (uint)ESpyDataType.RfMeasure: //We are reading data of type rf event (less is not used below)
					#region rf events 16 bits
					headerIndex = RfEventsLog;
					eventsNumber = (int)size / 2;	
					// The 16-bit samples are swapped when _swap is false and copied as received
					// when it is true, the reverse of the 32-bit branches.
					_dataReady = !_swap ? SwapEvents16(data,eventsNumber) : data;
					// Same append-and-clamp as the measure branch, at 2 bytes per sample.
					currPosition = (int)_total[headerIndex] * 2;
					canBeWrittenSize = _events[headerIndex].Length - currPosition;
					writeSize = (int)Math.Min(size,canBeWrittenSize); 
					Buffer.BlockCopy(_dataReady, 0, _events[headerIndex], currPosition, writeSize);
					_total[headerIndex] += (uint)eventsNumber;

					// The complete RF block is written at the current position; the SpyEvents
					// header is left untouched.
					if (_total[headerIndex] >= _headers[headerIndex].nevents)
                    {
					    WriteHeaderToFile(_headers[headerIndex],writer);
					    writer.Write(_events[headerIndex]);
				    }
                    #endregion
				    break;
				default:
					// Unmatched codes, including ESpyDataType.Unknown, abort with a CMPException,
					// and the flush below is skipped.
					throw new CMPException(EErrorCode.InvalidArgument, "CSpyCallbackFunction", "ToCallBackFunction", null, "Unexpected type of record");
            }
            writer.Flush();
        }

        /// <summary>
        /// Picks 8-byte or 4-byte swapping according to the file's event width.
        /// </summary>
        public byte[] SwapEvents(byte[] data, int eventsNumber, bool is64BitsFile)
        {
            return is64BitsFile ? SwapEvents64(data, eventsNumber) : SwapEvents32(data, eventsNumber);
        }

        /// <summary>
        /// Decodes characters from 4-byte spy events only when the SpyEvents header id is "MPSM".
        /// It returns null for null input, for any other id, or when nothing decodes.
        /// </summary>
        public CCharEvent[] GetChars(byte[] eventsSpied)
        {
            if (eventsSpied != null)
            {
                var dataCharsList = new List<CCharEvent>();
                if (_headers.Length > 0 && _headers[SpyEventsLog].id == "MPSM")
                {
                    // Steps 4 bytes per event, since the loop adds 1 and the body adds 3. Leftover
                    // bytes at the end are added one by one as characters; with 10 bytes, i runs
                    // 0, 4, 8, and bytes 8 and 9 are added alone.
                    for (var i = 0; i < eventsSpied.Length; i++)
                    {
                        //IF IS NOT ENOUGH DATA AFTER THIS BYTE...
                        if (i > eventsSpied.Length - 3)
                        {
                            //WE ADD THE BYTE TO CHARS
                            dataCharsList.Add(new CCharEvent(eventsSpied[i], _sender));
                        }
                        else
                        {
                            //REMOVE ALL EVENT EQUALS TO 0xF0000000
                            if (eventsSpied[i] != 0xF0 || eventsSpied[i + 1] != 0 || eventsSpied[i + 2] != 0 || eventsSpied[i + 3] != 0)
                            {
                                //FIND THE SENDER 
                                if ((eventsSpied[i] & 0x0F) == 0x04)
                                {
                                    // A low nibble of 4 in byte 0 marks a sender event: the high
                                    // nibbles of bytes 0 and 1 pick the sender, and any other pair
                                    // resets it to Unknown.
                                    if ((eventsSpied[i] & 0xF0) == 0x00 && (eventsSpied[i + 1] & 0xF0) == 0x00)
                                    {
                                        _sender = CCharEvent.ESender.Target;
                                    }
                                    else if ((eventsSpied[i] & 0xF0) == 0x10 && (eventsSpied[i + 1] & 0xF0) == 0x00)
                                    {
                                        _sender = CCharEvent.ESender.Mp500;
                                    }
                                    else if ((eventsSpied[i] & 0xF0) == 0x10 && (eventsSpied[i + 1] & 0xF0) == 0x20)
                                    {
                                        _sender = CCharEvent.ESender.TargetSlave;
                                    }
                                    else if ((eventsSpied[i] & 0xF0) == 0x00 && (eventsSpied[i + 1] & 0xF0) == 0x30)
                                    {
                                        _sender = CCharEvent.ESender.Low;
                                    }
                                    else if ((eventsSpied[i] & 0xF0) == 0x00 && (eventsSpied[i + 1] & 0xF0) == 0x40)
                                    {
                                        _sender = CCharEvent.ESender.High;
                                    }
                                    else
                                    {
                                        _sender = CCharEvent.ESender.Unknown;
                                    }
                                }

                                //IF THIS BYTE IS A DATA
                                if ((eventsSpied[i] & 0x0F) == 0x05 && _sender != CCharEvent.ESender.High)
                                {
                                    // A low nibble of 5 marks a data event unless the sender is
                                    // High. The character is byte 1's low nibble followed by byte
                                    // 0's high nibble; for example, bytes 0x35 and 0x04 give 0x43.
                                    var dataChars = Convert.ToByte((((eventsSpied[i + 1] & 0x0F)) << 4) + ((eventsSpied[i] & 0xF0) >> 4));
                                    dataCharsList.Add(new CCharEvent(dataChars, _sender));
                                }
                            }
                            i += 3; //TO JUMP BYTE 3,4 AND 5 (STATUS 0,1,2)
                        }
                    }
                }
                if (dataCharsList.Count > 0)
                {
                    return dataCharsList.ToArray();
                }
            }
            return null;
        }


        /// <summary>
        /// Methode permettant d'écrire un header dans un fichier
        /// </summary>
        public void WriteHeaderToFile(CHeader headerToWrite, BinaryWriter writer)
        {
            #region write header in the result file
            // Writes the fields in the same order and widths that CopyBytesToHeader reads, with
            // numbers in BinaryWriter's little-endian order. At one byte per character the record
            // is 128 bytes, with nevents at offset 80. Shorter strings are padded with NUL
            // characters.
            var tab = new char[IdSize];
            for (var k = 0; k < headerToWrite.id.Length; k++)
                tab[k] = headerToWrite.id[k];
            writer.Write(tab);
            writer.Write(headerToWrite.endian);
            writer.Write(headerToWrite.version);
            tab = new char[MachineSize];
            for (var k = 0; k < headerToWrite.machine.Length; k++)
                tab[k] = headerToWrite.machine[k];
            writer.Write(tab);
            tab = new char[MversionSize];
            for (var k = 0; k < headerToWrite.mversion.Length; k++)
                tab[k] = headerToWrite.mversion[k];
            writer.Write(tab);
            writer.Write(headerToWrite.timebase);
            writer.Write(headerToWrite.divider);
            writer.Write(headerToWrite.type);
            writer.Write(headerToWrite.protocol);
            writer.Write(headerToWrite.nevents);
            writer.Write(headerToWrite.config);
            writer.Write(headerToWrite.msk1);
            writer.Write(headerToWrite.msk2);
            writer.Write(headerToWrite.msk3);
            writer.Write(headerToWrite.Vcclow);
            writer.Write(headerToWrite.Vcchigh);
            writer.Write(headerToWrite.VIL);
            writer.Write(headerToWrite.VIH);
            writer.Write(headerToWrite.FIcc);
            writer.Write(headerToWrite.PinState);
            writer.Write(headerToWrite.OneThreshold);
            writer.Write(headerToWrite.PinNumber);
            writer.Write(headerToWrite.SpySensitivity);
            writer.Write(headerToWrite.RealEventsMask);
		    writer.Write(headerToWrite.SwpThreshold);
		    writer.Write(headerToWrite.SwpState);
		    writer.Write(headerToWrite.BurstDelay);
			// rfu is padded with zeros to 9 bytes, so an empty rfu, as in a new CHeader, writes
			// nine zeros.
			var trfu = new byte[RfuSize];
            if (headerToWrite.rfu != null)
                for (var k = 0; k < headerToWrite.rfu.Length; k++)
                    trfu[k] = headerToWrite.rfu[k];
            writer.Write(trfu);
            #endregion
        }

        public void CopyBytesToHeader(CHeader header, byte[] source)
        {

            // Reads each field at a fixed offset in BitConverter's host byte order. The last fixed
            // field, BurstDelay, ends at byte 119, so source must be at least that long.
            var pos = 0;

            header.id = CopyString(source, 0, IdSize);
            pos += IdSize;

            header.endian = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);


            header.version = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);


            header.machine = CopyString(source, pos, MachineSize);
            pos += MachineSize;

            header.mversion = CopyString(source, pos, MversionSize);
            pos += MversionSize;

            header.timebase = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.divider = BitConverter.ToUInt32(source, pos);
            pos += sizeof(uint);

            // type sits at byte 78, the same offset that TraceTypeOffset reads.
            header.type = source[pos++];
            header.protocol = source[pos++];

            header.nevents = BitConverter.ToUInt32(source, pos);
            pos += sizeof(uint);

            header.config = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.msk1 = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.msk2 = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.msk3 = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.Vcclow = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.Vcchigh = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.VIL = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.VIH = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.FIcc = BitConverter.ToUInt32(source, pos);
            pos += sizeof(uint);

            header.PinState = source[pos++];
            header.OneThreshold = source[pos++];
            header.PinNumber = source[pos++];
            header.SpySensitivity = source[pos++];

            header.RealEventsMask = BitConverter.ToUInt32(source, pos);
            pos += sizeof(uint);

            header.SwpThreshold = BitConverter.ToUInt16(source, pos);
            pos += sizeof(ushort);

            header.SwpState = source[pos++];

            header.BurstDelay = BitConverter.ToUInt32(source, pos);
            pos += sizeof(uint);

            // Up to 9 bytes after BurstDelay fill rfu; extra source bytes are ignored, and missing
            // ones stay zero.
            header.rfu = new byte[RfuSize];
            var k = 0;

            for (var j = pos; j < source.Length; j++)
            {
                if (k < header.rfu.Length)
                {
                    header.rfu[k] = source[j];
                }
                k++;
            }

        }

        public string CopyString(byte[] bytes, int index, int count)
        {
            // Returns exactly count characters, trailing NULs included, so comparisons with
            // 4-character ids use all 4 bytes.
            return System.Text.Encoding.ASCII.GetString(bytes, index, count);
        }

        /// <summary>
        /// Permet de swappé les octets du header afin de rester cohérent
        /// </summary>
        /// <param name="headerToSwap"></param>
        public void SwapHeader(CHeader headerToSwap)
        {
            // version is converted first so that the version checks below use the converted value.
            headerToSwap.version = CHexTools.Swap(headerToSwap.version);
		    // The header is now in converted form and is marked little-endian, so a later write
		    // records that form.
		    headerToSwap.endian = (ushort)ESpyFileFormat.LittleEndian;
		    headerToSwap.timebase = CHexTools.Swap(headerToSwap.timebase);
		    headerToSwap.config =  CHexTools.Swap(headerToSwap.config);

			// For Mp300Cr ids, msk1 and msk2 are each swapped and trade places, and msk3 is left
			// unchanged.
			if (headerToSwap.id == EHeaderIdentifier.Mp300Cr.GetName())
            {
                var tmp = headerToSwap.msk1;
                headerToSwap.msk1 = CHexTools.Swap(headerToSwap.msk2);
                headerToSwap.msk2 = CHexTools.Swap(tmp);
            }
            else
            {
                headerToSwap.msk1 =  CHexTools.Swap(headerToSwap.msk1);
                headerToSwap.msk2 =  CHexTools.Swap(headerToSwap.msk2);
                headerToSwap.msk3 =  CHexTools.Swap(headerToSwap.msk3);
            }

		    headerToSwap.Vcclow =  CHexTools.Swap(headerToSwap.Vcclow);
		    headerToSwap.Vcchigh = CHexTools.Swap(headerToSwap.Vcchigh);

		    headerToSwap.VIL =  CHexTools.Swap(headerToSwap.VIL);
		    headerToSwap.VIH = CHexTools.Swap(headerToSwap.VIH);
            headerToSwap.divider = CHexTools.Swap(headerToSwap.divider);
            headerToSwap.nevents = CHexTools.Swap(headerToSwap.nevents);
            headerToSwap.FIcc = CHexTools.Swap(headerToSwap.FIcc);

		    // Fields added in header versions 3 and 5 are swapped only for those versions;
		    // single-byte fields need no swap.
		    if(headerToSwap.version >= 3)
		    {
			    headerToSwap.RealEventsMask = CHexTools.Swap(headerToSwap.RealEventsMask);
			    headerToSwap.SwpThreshold =  CHexTools.Swap(headerToSwap.SwpThreshold);
		    }

		    if(headerToSwap.version >= 5)
		    {
			    headerToSwap.BurstDelay =  CHexTools.Swap(headerToSwap.BurstDelay);
		    }
        }

	    /// <summary>
	    /// Permet de swappé les octets des events afin de rester cohérent
	    /// </summary>
	    /// <param name="data">Données à traiter</param>
	    /// <param name="eventsNumber">taile des données</param>
	    public byte[] SwapEvents32(byte[] data, int eventsNumber)
		{
			// Converts each 4-byte word with CHexTools.Swap and stores the result's bytes at the
			// same offset. The output holds eventsNumber*4 bytes, so a trailing partial word of
			// data is dropped.
			var newEvents = new byte[eventsNumber*4];
			var pos = 0;
			for(var k=0; k < eventsNumber ;k++)
			{
				var tmp = BitConverter.ToUInt32(data, pos);
				var newEvent = CHexTools.Swap(tmp);
			    var bytesNewEvent = BitConverter.GetBytes(newEvent);
			    for (var i = 0; i < bytesNewEvent.Length; i++)
			    {
			        newEvents[pos + i] = bytesNewEvent[i];
			    }
			    pos += 4;
			}
			return newEvents;
		}

		/// <summary>
		/// Permet de swappé les octets des events afin de rester cohérent
		/// </summary>
		/// <param name="data">Données à traiter</param>
		/// <param name="eventsNumber">taile des données</param>
        public byte[] SwapEvents64(byte[] data, int eventsNumber)
		{
			// Same as SwapEvents32 with 8-byte words, giving eventsNumber*8 bytes.
			var newEvents = new byte[eventsNumber*8];
			var pos = 0;
			for(var k=0; k < eventsNumber ;k++)
			{
				var tmp = BitConverter.ToUInt64(data, pos);
				var newEvent = CHexTools.SwapInt64(tmp);
                var bytesNewEvent = BitConverter.GetBytes(newEvent);
                for (var i = 0; i < bytesNewEvent.Length; i++)
                {
                    newEvents[pos + i] = bytesNewEvent[i];
                }
				pos += 8;
			}
			return newEvents;
		}

		/// <summary>
		/// Permet de swappé les octets des events afin de rester cohérent
		/// </summary>
		/// <param name="data">Données à traiter</param>
		/// <param name="eventsNumber">taile des données</param>
        public byte[] SwapEvents16(byte[] data, int eventsNumber)
		{
			// Same with 2-byte words, giving eventsNumber*2 bytes.
			var newEvents = new byte[eventsNumber*2];
			var pos = 0;
			for(var k=0; k < eventsNumber ;k++)
			{
				var tmp = BitConverter.ToUInt16(data, pos);
				var newEvent = CHexTools.SwapInt16((short)tmp);
                var bytesNewEvent = BitConverter.GetBytes(newEvent);
                for (var i = 0; i < bytesNewEvent.Length; i++)
                {
                    newEvents[pos + i] = bytesNewEvent[i];
                }
                pos += 2;
			}
			return newEvents;
		}
    }
}
