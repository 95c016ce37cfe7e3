/*
 * A Protocol Buffers message holding nine settings: six flags and three 32-bit integers. Each
 * field's presence is kept as one bit of _hasBits0, so an unset field reads as its default but can
 * still be told apart from one explicitly set to that default. Setters raise the bit, Clear
 * methods drop it, and Has properties test it. Equality compares the values the getters return,
 * while hashing, serializing, sizing and message-to-message merging look only at fields whose bit
 * is set. Parsing runs through the Protobuf runtime into InternalMergeFrom, which dispatches on
 * wire tags and keeps anything unrecognized in _unknownFields so it is written out again by
 * InternalWriteTo.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Tpservices {

  /// <summary>
  /// The debugger shows the same JSON diagnostic text that ToString produces, rather than the type
  /// name.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class PrivateWebConfiguration : pb::IMessage<PrivateWebConfiguration>, global::System.IEquatable<PrivateWebConfiguration>, pb::IDeepCloneable<PrivateWebConfiguration>, pb::IBufferMessage {
    /// <summary>
    /// One parser instance is shared by all callers; its factory makes an empty message that
    /// parsing then fills through MergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<PrivateWebConfiguration> _parser = new pb::MessageParser<PrivateWebConfiguration>(() => new PrivateWebConfiguration());
    /// <summary>
    /// Stays null until an unrecognized field is read or merged in; every user checks for null or
    /// passes it to UnknownFieldSet helpers.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits, one per field in field-number order: 1 for field 1 up to 256 for field 9, so
    /// only the low nine bits are used. A getter returns the stored value only while its bit is
    /// set.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PrivateWebConfiguration> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this message's schema at index 12 of the message types in the file descriptor
      // held by ZenvivioReflection; the index ties this class to that position.
      get { return global::Tpservices.ZenvivioReflection.Descriptor.MessageTypes[12]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PrivateWebConfiguration() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PrivateWebConfiguration(PrivateWebConfiguration other) : this() {
      // Copying the presence bits along with the values keeps the distinction between unset and
      // set-to-default in the copy.
      _hasBits0 = other._hasBits0;
      useMitmEch_ = other.useMitmEch_;
      useUrlStatusQuery_ = other.useUrlStatusQuery_;
      useUrlStatusQueryCache_ = other.useUrlStatusQueryCache_;
      bufferChunkedResponses_ = other.bufferChunkedResponses_;
      triggerCertificateIncident_ = other.triggerCertificateIncident_;
      coalescingWindowMs_ = other.coalescingWindowMs_;
      maxBatchSize_ = other.maxBatchSize_;
      maxParallelRequests_ = other.maxParallelRequests_;
      extraNetworkDetections_ = other.extraNetworkDetections_;
      // Gives the copy its own unknown-field set, so merging into one message's unknown fields
      // does not change the other's.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PrivateWebConfiguration Clone() {
      // Every known field is a value type, so the copy constructor's plain assignments are enough
      // for an independent deep copy.
      return new PrivateWebConfiguration(this);
    }

    /// <summary>Field number for the "UseMitmEch" field.</summary>
    public const int UseMitmEchFieldNumber = 1;
    /// <summary>
    /// Returned by the getter while bit 1 is clear.
    /// </summary>
    private static readonly bool UseMitmEchDefaultValue = false;

    private bool useMitmEch_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool UseMitmEch {
      // Example: on a new message _hasBits0 is 0, so this returns false whatever useMitmEch_
      // holds; after UseMitmEch = true the bit is 1 and the stored true is returned.
      get { if ((_hasBits0 & 1) != 0) { return useMitmEch_; } else { return UseMitmEchDefaultValue; } }
      set {
        // Assigning false still sets the bit, so HasUseMitmEch becomes true and the field is then
        // written as tag 8 with a zero byte.
        _hasBits0 |= 1;
        useMitmEch_ = value;
      }
    }
    /// <summary>Gets whether the "UseMitmEch" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasUseMitmEch {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "UseMitmEch" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearUseMitmEch() {
      // Only the bit is dropped; the old value stays in useMitmEch_ but is hidden by the getter
      // until the next assignment overwrites it.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "UseUrlStatusQuery" field.</summary>
    public const int UseUrlStatusQueryFieldNumber = 2;
    private static readonly bool UseUrlStatusQueryDefaultValue = false;

    private bool useUrlStatusQuery_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool UseUrlStatusQuery {
      // Presence for this field is bit 2 of _hasBits0.
      get { if ((_hasBits0 & 2) != 0) { return useUrlStatusQuery_; } else { return UseUrlStatusQueryDefaultValue; } }
      set {
        _hasBits0 |= 2;
        useUrlStatusQuery_ = value;
      }
    }
    /// <summary>Gets whether the "UseUrlStatusQuery" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasUseUrlStatusQuery {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "UseUrlStatusQuery" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearUseUrlStatusQuery() {
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "UseUrlStatusQueryCache" field.</summary>
    public const int UseUrlStatusQueryCacheFieldNumber = 3;
    private static readonly bool UseUrlStatusQueryCacheDefaultValue = false;

    private bool useUrlStatusQueryCache_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool UseUrlStatusQueryCache {
      // Presence for this field is bit 4.
      get { if ((_hasBits0 & 4) != 0) { return useUrlStatusQueryCache_; } else { return UseUrlStatusQueryCacheDefaultValue; } }
      set {
        _hasBits0 |= 4;
        useUrlStatusQueryCache_ = value;
      }
    }
    /// <summary>Gets whether the "UseUrlStatusQueryCache" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasUseUrlStatusQueryCache {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "UseUrlStatusQueryCache" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearUseUrlStatusQueryCache() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "BufferChunkedResponses" field.</summary>
    public const int BufferChunkedResponsesFieldNumber = 4;
    private static readonly bool BufferChunkedResponsesDefaultValue = false;

    private bool bufferChunkedResponses_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool BufferChunkedResponses {
      // Presence for this field is bit 8.
      get { if ((_hasBits0 & 8) != 0) { return bufferChunkedResponses_; } else { return BufferChunkedResponsesDefaultValue; } }
      set {
        _hasBits0 |= 8;
        bufferChunkedResponses_ = value;
      }
    }
    /// <summary>Gets whether the "BufferChunkedResponses" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasBufferChunkedResponses {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "BufferChunkedResponses" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearBufferChunkedResponses() {
      _hasBits0 &= ~8;
    }

    /// <summary>Field number for the "TriggerCertificateIncident" field.</summary>
    public const int TriggerCertificateIncidentFieldNumber = 5;
    private static readonly bool TriggerCertificateIncidentDefaultValue = false;

    private bool triggerCertificateIncident_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool TriggerCertificateIncident {
      // Presence for this field is bit 16.
      get { if ((_hasBits0 & 16) != 0) { return triggerCertificateIncident_; } else { return TriggerCertificateIncidentDefaultValue; } }
      set {
        _hasBits0 |= 16;
        triggerCertificateIncident_ = value;
      }
    }
    /// <summary>Gets whether the "TriggerCertificateIncident" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasTriggerCertificateIncident {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the "TriggerCertificateIncident" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearTriggerCertificateIncident() {
      _hasBits0 &= ~16;
    }

    /// <summary>Field number for the "CoalescingWindowMs" field.</summary>
    public const int CoalescingWindowMsFieldNumber = 6;
    private static readonly int CoalescingWindowMsDefaultValue = 0;

    private int coalescingWindowMs_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CoalescingWindowMs {
      // Presence is bit 32. The setter accepts any int, including negative values, with no range
      // check here.
      get { if ((_hasBits0 & 32) != 0) { return coalescingWindowMs_; } else { return CoalescingWindowMsDefaultValue; } }
      set {
        _hasBits0 |= 32;
        coalescingWindowMs_ = value;
      }
    }
    /// <summary>Gets whether the "CoalescingWindowMs" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasCoalescingWindowMs {
      get { return (_hasBits0 & 32) != 0; }
    }
    /// <summary>Clears the value of the "CoalescingWindowMs" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearCoalescingWindowMs() {
      _hasBits0 &= ~32;
    }

    /// <summary>Field number for the "MaxBatchSize" field.</summary>
    public const int MaxBatchSizeFieldNumber = 7;
    private static readonly int MaxBatchSizeDefaultValue = 0;

    private int maxBatchSize_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MaxBatchSize {
      // Presence is bit 64; no range check is made on the value stored.
      get { if ((_hasBits0 & 64) != 0) { return maxBatchSize_; } else { return MaxBatchSizeDefaultValue; } }
      set {
        _hasBits0 |= 64;
        maxBatchSize_ = value;
      }
    }
    /// <summary>Gets whether the "MaxBatchSize" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMaxBatchSize {
      get { return (_hasBits0 & 64) != 0; }
    }
    /// <summary>Clears the value of the "MaxBatchSize" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMaxBatchSize() {
      _hasBits0 &= ~64;
    }

    /// <summary>Field number for the "MaxParallelRequests" field.</summary>
    public const int MaxParallelRequestsFieldNumber = 8;
    private static readonly int MaxParallelRequestsDefaultValue = 0;

    private int maxParallelRequests_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MaxParallelRequests {
      // Presence is bit 128; no range check is made on the value stored.
      get { if ((_hasBits0 & 128) != 0) { return maxParallelRequests_; } else { return MaxParallelRequestsDefaultValue; } }
      set {
        _hasBits0 |= 128;
        maxParallelRequests_ = value;
      }
    }
    /// <summary>Gets whether the "MaxParallelRequests" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMaxParallelRequests {
      get { return (_hasBits0 & 128) != 0; }
    }
    /// <summary>Clears the value of the "MaxParallelRequests" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMaxParallelRequests() {
      _hasBits0 &= ~128;
    }

    /// <summary>Field number for the "ExtraNetworkDetections" field.</summary>
    public const int ExtraNetworkDetectionsFieldNumber = 9;
    private static readonly bool ExtraNetworkDetectionsDefaultValue = false;

    private bool extraNetworkDetections_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool ExtraNetworkDetections {
      // Presence is bit 256, the highest bit this message uses.
      get { if ((_hasBits0 & 256) != 0) { return extraNetworkDetections_; } else { return ExtraNetworkDetectionsDefaultValue; } }
      set {
        _hasBits0 |= 256;
        extraNetworkDetections_ = value;
      }
    }
    /// <summary>Gets whether the "ExtraNetworkDetections" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExtraNetworkDetections {
      get { return (_hasBits0 & 256) != 0; }
    }
    /// <summary>Clears the value of the "ExtraNetworkDetections" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExtraNetworkDetections() {
      // As with the other Clear methods, only the presence bit changes.
      _hasBits0 &= ~256;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for any other type, and the typed overload then returns false.
      return Equals(other as PrivateWebConfiguration);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PrivateWebConfiguration other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Comparison goes through the getters, so a field left unset equals the same field
      // explicitly set to its default: a message with UseMitmEch = false equals a new one.
      if (UseMitmEch != other.UseMitmEch) return false;
      if (UseUrlStatusQuery != other.UseUrlStatusQuery) return false;
      if (UseUrlStatusQueryCache != other.UseUrlStatusQueryCache) return false;
      if (BufferChunkedResponses != other.BufferChunkedResponses) return false;
      if (TriggerCertificateIncident != other.TriggerCertificateIncident) return false;
      if (CoalescingWindowMs != other.CoalescingWindowMs) return false;
      if (MaxBatchSize != other.MaxBatchSize) return false;
      if (MaxParallelRequests != other.MaxParallelRequests) return false;
      if (ExtraNetworkDetections != other.ExtraNetworkDetections) return false;
      // The static object.Equals treats two null unknown-field sets as equal and otherwise defers
      // to UnknownFieldSet equality.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Only set fields are mixed in. This stays consistent with Equals because false and 0 both
      // hash to 0, so XOR-ing in an explicitly set default leaves the hash unchanged.
      int hash = 1;
      if (HasUseMitmEch) hash ^= UseMitmEch.GetHashCode();
      if (HasUseUrlStatusQuery) hash ^= UseUrlStatusQuery.GetHashCode();
      if (HasUseUrlStatusQueryCache) hash ^= UseUrlStatusQueryCache.GetHashCode();
      if (HasBufferChunkedResponses) hash ^= BufferChunkedResponses.GetHashCode();
      if (HasTriggerCertificateIncident) hash ^= TriggerCertificateIncident.GetHashCode();
      if (HasCoalescingWindowMs) hash ^= CoalescingWindowMs.GetHashCode();
      if (HasMaxBatchSize) hash ^= MaxBatchSize.GetHashCode();
      if (HasMaxParallelRequests) hash ^= MaxParallelRequests.GetHashCode();
      if (HasExtraNetworkDetections) hash ^= ExtraNetworkDetections.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the JSON diagnostic text, which also serves the debugger display above.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to the runtime, which calls InternalWriteTo below with a write context over the
      // stream.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasUseMitmEch) {
        // Each tag is the field number shifted left by three, plus wire type 0 for varints: field
        // 1 gives 8, field 6 gives 48, field 9 gives 72.
        output.WriteRawTag(8);
        output.WriteBool(UseMitmEch);
      }
      if (HasUseUrlStatusQuery) {
        output.WriteRawTag(16);
        output.WriteBool(UseUrlStatusQuery);
      }
      if (HasUseUrlStatusQueryCache) {
        output.WriteRawTag(24);
        output.WriteBool(UseUrlStatusQueryCache);
      }
      if (HasBufferChunkedResponses) {
        output.WriteRawTag(32);
        output.WriteBool(BufferChunkedResponses);
      }
      if (HasTriggerCertificateIncident) {
        output.WriteRawTag(40);
        output.WriteBool(TriggerCertificateIncident);
      }
      if (HasCoalescingWindowMs) {
        output.WriteRawTag(48);
        // Written as an int32 varint, so the byte count depends on the value; see CalculateSize.
        output.WriteInt32(CoalescingWindowMs);
      }
      if (HasMaxBatchSize) {
        output.WriteRawTag(56);
        output.WriteInt32(MaxBatchSize);
      }
      if (HasMaxParallelRequests) {
        output.WriteRawTag(64);
        output.WriteInt32(MaxParallelRequests);
      }
      if (HasExtraNetworkDetections) {
        output.WriteRawTag(72);
        output.WriteBool(ExtraNetworkDetections);
      }
      if (_unknownFields != null) {
        // Unknown fields go out after all known fields, so a parsed message keeps them on the next
        // write.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must count exactly the same fields InternalWriteTo writes, or the buffer sized from this
      // result will not match the bytes written.
      int size = 0;
      if (HasUseMitmEch) {
        // One byte for the tag (all tags here are below 128) plus one byte for the bool varint.
        size += 1 + 1;
      }
      if (HasUseUrlStatusQuery) {
        size += 1 + 1;
      }
      if (HasUseUrlStatusQueryCache) {
        size += 1 + 1;
      }
      if (HasBufferChunkedResponses) {
        size += 1 + 1;
      }
      if (HasTriggerCertificateIncident) {
        size += 1 + 1;
      }
      if (HasCoalescingWindowMs) {
        // Example: 300 needs two varint bytes, so this adds 3. A negative value is sign-extended
        // to ten bytes, so it adds 11.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(CoalescingWindowMs);
      }
      if (HasMaxBatchSize) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxBatchSize);
      }
      if (HasMaxParallelRequests) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxParallelRequests);
      }
      if (HasExtraNetworkDetections) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PrivateWebConfiguration other) {
      // Merging from null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      if (other.HasUseMitmEch) {
        // Only fields set in other overwrite this message. An explicit false in other replaces
        // true here, but an unset field in other leaves this message's value and presence
        // unchanged.
        UseMitmEch = other.UseMitmEch;
      }
      if (other.HasUseUrlStatusQuery) {
        UseUrlStatusQuery = other.UseUrlStatusQuery;
      }
      if (other.HasUseUrlStatusQueryCache) {
        UseUrlStatusQueryCache = other.UseUrlStatusQueryCache;
      }
      if (other.HasBufferChunkedResponses) {
        BufferChunkedResponses = other.BufferChunkedResponses;
      }
      if (other.HasTriggerCertificateIncident) {
        TriggerCertificateIncident = other.TriggerCertificateIncident;
      }
      if (other.HasCoalescingWindowMs) {
        CoalescingWindowMs = other.CoalescingWindowMs;
      }
      if (other.HasMaxBatchSize) {
        MaxBatchSize = other.MaxBatchSize;
      }
      if (other.HasMaxParallelRequests) {
        MaxParallelRequests = other.MaxParallelRequests;
      }
      if (other.HasExtraNetworkDetections) {
        ExtraNetworkDetections = other.ExtraNetworkDetections;
      }
      // Appends other's unknown fields to this message's, creating the set when this one is still
      // null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The runtime wraps the stream in a parse context and calls InternalMergeFrom. Fields
      // already set here are kept unless the input carries them again.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop normally.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 is an end-group tag. Returning here lets an enclosing group parse resume at
        // that point.
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          default:
            // Anything not matched below goes to the unknown set, including a known field number
            // sent with another wire type; field 6 arriving length-delimited as tag 50 is one
            // example.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Each read goes through the setter, so presence is set. If a field appears more than
            // once, the last value wins.
            UseMitmEch = input.ReadBool();
            break;
          }
          case 16: {
            UseUrlStatusQuery = input.ReadBool();
            break;
          }
          case 24: {
            UseUrlStatusQueryCache = input.ReadBool();
            break;
          }
          case 32: {
            BufferChunkedResponses = input.ReadBool();
            break;
          }
          case 40: {
            TriggerCertificateIncident = input.ReadBool();
            break;
          }
          case 48: {
            // Reads a varint and keeps its low 32 bits as a signed int, so a ten-byte negative
            // encoding comes back as the original negative value.
            CoalescingWindowMs = input.ReadInt32();
            break;
          }
          case 56: {
            MaxBatchSize = input.ReadInt32();
            break;
          }
          case 64: {
            MaxParallelRequests = input.ReadInt32();
            break;
          }
          case 72: {
            // Field 9 arrives as tag 72, the last case the switch handles. Any higher field number
            // falls to the default branch.
            ExtraNetworkDetections = input.ReadBool();
            break;
          }
        }
      }
    }

  }
}
