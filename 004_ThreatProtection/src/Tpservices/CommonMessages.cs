/*
 * Protobuf message classes for EDR logging control: LogDetail with three masking and monitoring
 * flags, LogConfiguration with a log level and an optional nested LogDetail, and
 * QueryDiagnosticsRequest with one ClearCrash flag. Scalar fields track presence in a _hasBits0
 * bit mask, so "never set" differs from "set to the default" on the wire and in the Has*
 * properties. Encoding writes only present fields, in field-number order, followed by any unknown
 * fields. Decoding loops over tags, assigns known fields through their setters and keeps
 * unrecognized tags for later re-encoding.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Tpservices
{
    /// <summary>
    /// Three optional booleans tracked by presence bits: 1 for path masking, 2 for URL masking and
    /// 4 for monitor activity logs.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class LogDetail : IMessage<LogDetail>, IMessage, IEquatable<LogDetail>, IDeepCloneable<LogDetail>, IBufferMessage
    {
        /// <summary>
        /// One shared parser creates empty instances to fill; Parser exposes it for decoding bytes
        /// into a LogDetail.
        /// </summary>
        private static readonly MessageParser<LogDetail> _parser = new MessageParser<LogDetail>(() => new LogDetail());
        /// <summary>
        /// Holds fields read with tags this class does not handle, so those fields are written back
        /// out on the next encode.
        /// </summary>
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// A getter returns its stored value only when its bit is set, and the default false
        /// otherwise.
        /// </summary>
        private int _hasBits0;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageParser<LogDetail> Parser { get { return _parser; } }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            // Looks up this message's descriptor by its position, index 5, among the message types
            // of CommonReflection.
            get { return CommonReflection.Descriptor.MessageTypes[5]; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public LogDetail()
        {
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public LogDetail(LogDetail other) : this()
        {
            // Copies the presence bits along with the values, so the copy reports the same Has*
            // state. Unknown fields are cloned rather than shared.
            _hasBits0 = other._hasBits0;
            disablePathMasking_ = other.disablePathMasking_;
            disableUrlMasking_ = other.disableUrlMasking_;
            enableMonitorActivityLogs_ = other.enableMonitorActivityLogs_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public LogDetail Clone()
        {
            return new LogDetail(this);
        }

        public const int DisablePathMaskingFieldNumber = 1;
        private static readonly bool DisablePathMaskingDefaultValue = false;
        private bool disablePathMasking_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool DisablePathMasking
        {
            // With the bit clear this returns false, even if disablePathMasking_ still holds true
            // after ClearDisablePathMasking.
            get { return (_hasBits0 & 1) != 0 ? disablePathMasking_ : DisablePathMaskingDefaultValue; }
            set
            {
                // The setter always marks presence, so assigning false differs from never
                // assigning: HasDisablePathMasking becomes true and the field gets serialized.
                _hasBits0 |= 1;
                disablePathMasking_ = value;
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool HasDisablePathMasking
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void ClearDisablePathMasking()
        {
            // Clears only the bit. The stored value stays in place but is no longer read or
            // written.
            _hasBits0 &= ~1;
        }

        public const int DisableUrlMaskingFieldNumber = 2;
        private static readonly bool DisableUrlMaskingDefaultValue = false;
        private bool disableUrlMasking_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool DisableUrlMasking
        {
            get { return (_hasBits0 & 2) != 0 ? disableUrlMasking_ : DisableUrlMaskingDefaultValue; }
            set
            {
                // Bit 2 records that URL masking was assigned, independent of the value.
                _hasBits0 |= 2;
                disableUrlMasking_ = value;
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool HasDisableUrlMasking
        {
            get { return (_hasBits0 & 2) != 0; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void ClearDisableUrlMasking()
        {
            _hasBits0 &= ~2;
        }

        public const int EnableMonitorActivityLogsFieldNumber = 3;
        private static readonly bool EnableMonitorActivityLogsDefaultValue = false;
        private bool enableMonitorActivityLogs_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool EnableMonitorActivityLogs
        {
            get { return (_hasBits0 & 4) != 0 ? enableMonitorActivityLogs_ : EnableMonitorActivityLogsDefaultValue; }
            set
            {
                // Bit 4 records that the monitor flag was assigned.
                _hasBits0 |= 4;
                enableMonitorActivityLogs_ = value;
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool HasEnableMonitorActivityLogs
        {
            get { return (_hasBits0 & 4) != 0; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void ClearEnableMonitorActivityLogs()
        {
            _hasBits0 &= ~4;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // An object that is not a LogDetail casts to null and so compares unequal.
            return Equals(other as LogDetail);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Equals(LogDetail other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // Compares through the getters, so an unset field and one explicitly set to false
            // count as equal.
            if (DisablePathMasking != other.DisablePathMasking) return false;
            if (DisableUrlMasking != other.DisableUrlMasking) return false;
            if (EnableMonitorActivityLogs != other.EnableMonitorActivityLogs) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // Only present fields feed the hash. Because false.GetHashCode() is 0, an explicit
            // false leaves the hash at 1, matching the unset case that Equals treats as equal.
            if (HasDisablePathMasking) hash ^= DisablePathMasking.GetHashCode();
            if (HasDisableUrlMasking) hash ^= DisableUrlMasking.GetHashCode();
            if (HasEnableMonitorActivityLogs) hash ^= EnableMonitorActivityLogs.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // Tag 8 is field 1 with wire type 0 (varint), that is 1 << 3 | 0. Each field is
            // written only when its presence bit is set.
            if (HasDisablePathMasking)
            {
                output.WriteRawTag(8);
                output.WriteBool(DisablePathMasking);
            }
            if (HasDisableUrlMasking)
            {
                // Tag 16 is field 2 as a varint: 2 << 3.
                output.WriteRawTag(16);
                output.WriteBool(DisableUrlMasking);
            }
            if (HasEnableMonitorActivityLogs)
            {
                // Tag 24 is field 3 as a varint: 3 << 3.
                output.WriteRawTag(24);
                output.WriteBool(EnableMonitorActivityLogs);
            }
            // Unknown fields come last, after the known fields in number order.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasDisablePathMasking)
            {
                // One tag byte plus one byte for the bool value. All three flags present with no
                // unknown fields gives 6 bytes.
                size += 1 + 1;
            }
            if (HasDisableUrlMasking)
            {
                size += 1 + 1;
            }
            if (HasEnableMonitorActivityLogs)
            {
                size += 1 + 1;
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(LogDetail other)
        {
            // A null source leaves this message unchanged.
            if (other == null)
            {
                return;
            }
            // Only fields present in the source overwrite values here, so a field unset in other
            // keeps its current value.
            if (other.HasDisablePathMasking)
            {
                DisablePathMasking = other.DisablePathMasking;
            }
            if (other.HasDisableUrlMasking)
            {
                DisableUrlMasking = other.DisableUrlMasking;
            }
            if (other.HasEnableMonitorActivityLogs)
            {
                EnableMonitorActivityLogs = other.EnableMonitorActivityLogs;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 marks the end of a group, and parsing of this message stops there.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    // If a field appears more than once, its last value wins, since each read
                    // assigns through the setter.
                    case 8:
                        DisablePathMasking = input.ReadBool();
                        break;
                    case 16:
                        DisableUrlMasking = input.ReadBool();
                        break;
                    case 24:
                        EnableMonitorActivityLogs = input.ReadBool();
                        break;
                    // Any other tag, including field 1 sent with a different wire type, is stored
                    // as an unknown field rather than failing the parse.
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// A log level with a presence bit, plus an optional nested LogDetail whose presence is simply
    /// a non-null reference.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class LogConfiguration : IMessage<LogConfiguration>, IMessage, IEquatable<LogConfiguration>, IDeepCloneable<LogConfiguration>, IBufferMessage
    {
        private static readonly MessageParser<LogConfiguration> _parser = new MessageParser<LogConfiguration>(() => new LogConfiguration());
        private UnknownFieldSet _unknownFields;
        private int _hasBits0;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageParser<LogConfiguration> Parser { get { return _parser; } }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            // Descriptor at index 6 in CommonReflection's message types.
            get { return CommonReflection.Descriptor.MessageTypes[6]; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public LogConfiguration()
        {
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public LogConfiguration(LogConfiguration other) : this()
        {
            _hasBits0 = other._hasBits0;
            level_ = other.level_;
            // The nested LogDetail is deep-cloned, so changing the copy's details leaves the
            // source untouched.
            logDetails_ = other.logDetails_ != null ? other.logDetails_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public LogConfiguration Clone()
        {
            return new LogConfiguration(this);
        }

        public const int LevelFieldNumber = 1;
        /// <summary>
        /// Fatal is the enum's zero value, so an unset Level reads as Fatal.
        /// </summary>
        private static readonly Types.LogLevel LevelDefaultValue = Types.LogLevel.Fatal;
        private Types.LogLevel level_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public Types.LogLevel Level
        {
            get { return (_hasBits0 & 1) != 0 ? level_ : LevelDefaultValue; }
            set
            {
                _hasBits0 |= 1;
                level_ = value;
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool HasLevel
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void ClearLevel()
        {
            _hasBits0 &= ~1;
        }

        public const int LogDetailsFieldNumber = 2;
        /// <summary>
        /// This field has no presence bit: null means absent, and assigning null removes the field
        /// from the output.
        /// </summary>
        private LogDetail logDetails_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public LogDetail LogDetails
        {
            get { return logDetails_; }
            set { logDetails_ = value; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as LogConfiguration);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Equals(LogConfiguration other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Level != other.Level) return false;
            // Object.Equals handles null on either side, so two configurations without details
            // match on this field.
            if (!Equals(LogDetails, other.LogDetails)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (HasLevel) hash ^= Level.GetHashCode();
            // Fatal hashes to 0, so an explicit Fatal leaves the hash as an unset level would.
            // LogDetails is included only when it is non-null.
            if (logDetails_ != null) hash ^= LogDetails.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (HasLevel)
            {
                // Tag 8 is field 1 as a varint, and the enum is written as its int value.
                output.WriteRawTag(8);
                output.WriteEnum((int)Level);
            }
            if (logDetails_ != null)
            {
                // Tag 18 is field 2 with wire type 2 (length-delimited), that is 2 << 3 | 2.
                // WriteMessage writes the nested size first and then its bytes.
                output.WriteRawTag(18);
                output.WriteMessage(LogDetails);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasLevel)
            {
                // Tag byte plus the varint size of the enum. Every defined level (0 to 5) fits in
                // one byte, so Level costs 2 bytes.
                size += 1 + CodedOutputStream.ComputeEnumSize((int)Level);
            }
            if (logDetails_ != null)
            {
                // ComputeMessageSize counts the length prefix and the body. A LogDetail with all
                // three flags set adds 1 + 1 + 6 = 8 bytes.
                size += 1 + CodedOutputStream.ComputeMessageSize(LogDetails);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(LogConfiguration other)
        {
            if (other == null)
            {
                return;
            }
            if (other.HasLevel)
            {
                Level = other.Level;
            }
            // Nested details are merged field by field rather than replaced. A new LogDetail is
            // created first when this side has none.
            if (other.logDetails_ != null)
            {
                if (logDetails_ == null)
                {
                    LogDetails = new LogDetail();
                }
                LogDetails.MergeFrom(other.LogDetails);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    case 8:
                        // The value is cast without a range check, so an unlisted number such as 9
                        // is kept as an undefined LogLevel value.
                        Level = (Types.LogLevel)input.ReadEnum();
                        break;
                    // Repeated occurrences of field 2 merge into the same LogDetail instead of
                    // replacing it.
                    case 18:
                        if (logDetails_ == null)
                        {
                            LogDetails = new LogDetail();
                        }
                        input.ReadMessage(LogDetails);
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static class Types
        {
            /// <summary>
            /// These numbers are what travel on the wire, so both ends have to agree on them.
            /// </summary>
            public enum LogLevel
            {
                [OriginalName("Fatal")] Fatal = 0,
                [OriginalName("Error")] Error = 1,
                [OriginalName("Warning")] Warning = 2,
                [OriginalName("Information")] Information = 3,
                [OriginalName("Debug")] Debug = 4,
                [OriginalName("Trace")] Trace = 5,
            }
        }
    }

    /// <summary>
    /// A single optional flag, ClearCrash, tracked by bit 1 of _hasBits0.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class QueryDiagnosticsRequest : IMessage<QueryDiagnosticsRequest>, IMessage, IEquatable<QueryDiagnosticsRequest>, IDeepCloneable<QueryDiagnosticsRequest>, IBufferMessage
    {
        private static readonly MessageParser<QueryDiagnosticsRequest> _parser = new MessageParser<QueryDiagnosticsRequest>(() => new QueryDiagnosticsRequest());
        private UnknownFieldSet _unknownFields;
        private int _hasBits0;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageParser<QueryDiagnosticsRequest> Parser { get { return _parser; } }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            // Descriptor at index 7 in CommonReflection's message types.
            get { return CommonReflection.Descriptor.MessageTypes[7]; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public QueryDiagnosticsRequest()
        {
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public QueryDiagnosticsRequest(QueryDiagnosticsRequest other) : this()
        {
            _hasBits0 = other._hasBits0;
            clearCrash_ = other.clearCrash_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public QueryDiagnosticsRequest Clone()
        {
            return new QueryDiagnosticsRequest(this);
        }

        public const int ClearCrashFieldNumber = 1;
        private static readonly bool ClearCrashDefaultValue = false;
        private bool clearCrash_;

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool ClearCrash
        {
            // Unset reads as false, the same as an explicit false; only HasClearCrash tells the
            // two apart.
            get { return (_hasBits0 & 1) != 0 ? clearCrash_ : ClearCrashDefaultValue; }
            set
            {
                _hasBits0 |= 1;
                clearCrash_ = value;
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool HasClearCrash
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void ClearClearCrash()
        {
            _hasBits0 &= ~1;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as QueryDiagnosticsRequest);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public bool Equals(QueryDiagnosticsRequest other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // Compares the getter values, so unset and explicit false are equal.
            if (ClearCrash != other.ClearCrash) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // false hashes to 0, so an explicit false keeps the hash at 1, just as unset does.
            if (HasClearCrash) hash ^= ClearCrash.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // An unset ClearCrash writes no bytes, so a new request encodes as an empty message.
            // Set to true, it becomes the two bytes of tag 8 and value 1.
            if (HasClearCrash)
            {
                output.WriteRawTag(8);
                output.WriteBool(ClearCrash);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasClearCrash)
            {
                // One tag byte plus one bool byte.
                size += 1 + 1;
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(QueryDiagnosticsRequest other)
        {
            if (other == null)
            {
                return;
            }
            // A source without ClearCrash leaves the current value and bit alone.
            if (other.HasClearCrash)
            {
                ClearCrash = other.ClearCrash;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode, GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // An end-group tag stops parsing of this message.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    case 8:
                        ClearCrash = input.ReadBool();
                        break;
                    // Unrecognized tags are kept as unknown fields and written back on the next
                    // encode.
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
