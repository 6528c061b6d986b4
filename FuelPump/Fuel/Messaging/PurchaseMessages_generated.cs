/*
 * Reads and writes the purchase messages as FlatBuffers tables. Each class is a view onto a table
 * inside a ByteBuffer, with static helpers that write the same table into a FlatBufferBuilder. To
 * build a message, a caller first creates any strings, child tables and vectors. It then calls the
 * Create method, or Start, the Add methods and End in that order, and finally finishes the builder
 * with the returned offset as root. To read a message, a caller passes the finished buffer to
 * GetRoot, and each property looks up its slot in the table's vtable and decodes the value on
 * demand. Fields that were never written read back as null, zero or the named enum default.
 */
namespace Fuel.Messaging
{
using FlatBuffers;

/// Request Message to Notify Traditional Plugin of Fulfillment Status
public sealed class NotifyFulfillmentRequest : Table {
  /// <summary>
  /// Allocates a new accessor on every call; the overload below lets a caller reuse one accessor
  /// across many buffers.
  /// </summary>
  public static NotifyFulfillmentRequest GetRootAsNotifyFulfillmentRequest(ByteBuffer _bb) { return GetRootAsNotifyFulfillmentRequest(_bb, new NotifyFulfillmentRequest()); }
  /// <summary>
  /// The buffer must be finished with this table as root, because the int at Position is the root
  /// offset relative to Position. For example, with Position 0 and a stored 12, the table starts at
  /// byte 12.
  /// </summary>
  public static NotifyFulfillmentRequest GetRootAsNotifyFulfillmentRequest(ByteBuffer _bb, NotifyFulfillmentRequest obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  /// <summary>
  /// Only records the table start and the buffer; every property reads from bb when accessed, so
  /// the bytes must stay unchanged while this object is in use. Returns this so the call can be
  /// chained.
  /// </summary>
  public NotifyFulfillmentRequest __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Each read allocates a new accessor; call GetCredentials with an existing one to avoid that.
  /// </summary>
  public CredentialsCache Credentials { get { return GetCredentials(new CredentialsCache()); } }
  /// <summary>
  /// Slot 0 sits at vtable offset 4, and __offset returns 0 when the slot is absent, giving null.
  /// Otherwise the stored relative offset is followed with __indirect to the start of the child
  /// table.
  /// </summary>
  public CredentialsCache GetCredentials(CredentialsCache obj) { int o = __offset(4); return o != 0 ? obj.__init(__indirect(o + bb_pos), bb) : null; }
  /// <summary>
  /// Decodes the string anew on every access and is null when the slot is absent, which is also the
  /// case when the builder received the default StringOffset.
  /// </summary>
  public string ReceiptId { get { int o = __offset(6); return o != 0 ? __string(o + bb_pos) : null; } }
  /// <summary>
  /// The stored short is cast back to the enum. An absent slot reads as Fulfilled; the builder also
  /// leaves the slot absent for a value whose short is 0.
  /// </summary>
  public FulfillmentResult FulfillmentResult { get { int o = __offset(8); return o != 0 ? (FulfillmentResult)bb.GetShort(o + bb_pos) : FulfillmentResult.Fulfilled; } }

  /// <summary>
  /// Every offset argument must already exist in this builder, because FlatBuffers forbids creating
  /// strings or tables while an object is open. Omitted arguments carry offset value 0, which
  /// AddOffset skips, so they read back as null.
  /// </summary>
  public static Offset<NotifyFulfillmentRequest> CreateNotifyFulfillmentRequest(FlatBufferBuilder builder,
      Offset<CredentialsCache> credentials = default(Offset<CredentialsCache>),
      StringOffset receiptId = default(StringOffset),
      FulfillmentResult fulfillmentResult = FulfillmentResult.Fulfilled) {
    // The count 3 reserves one vtable slot per field, so the slot indices passed to the Add
    // methods must stay below 3.
    builder.StartObject(3);
    // The 4-byte offsets are added before the 2-byte short so that larger fields are placed first.
    // This order does not change what is read back, since each value is found by its slot index.
    NotifyFulfillmentRequest.AddReceiptId(builder, receiptId);
    NotifyFulfillmentRequest.AddCredentials(builder, credentials);
    NotifyFulfillmentRequest.AddFulfillmentResult(builder, fulfillmentResult);
    return NotifyFulfillmentRequest.EndNotifyFulfillmentRequest(builder);
  }

  /// <summary>
  /// For the step-by-step path, call this, then any Add methods, then EndNotifyFulfillmentRequest,
  /// with all child offsets created beforehand.
  /// </summary>
  public static void StartNotifyFulfillmentRequest(FlatBufferBuilder builder) { builder.StartObject(3); }
  public static void AddCredentials(FlatBufferBuilder builder, Offset<CredentialsCache> credentialsOffset) { builder.AddOffset(0, credentialsOffset.Value, 0); }
  public static void AddReceiptId(FlatBufferBuilder builder, StringOffset receiptIdOffset) { builder.AddOffset(1, receiptIdOffset.Value, 0); }
  /// <summary>
  /// The third argument is the default, so a result whose short value equals 0 is not written at
  /// all.
  /// </summary>
  public static void AddFulfillmentResult(FlatBufferBuilder builder, FulfillmentResult fulfillmentResult) { builder.AddShort(2, (short)fulfillmentResult, 0); }
  /// <summary>
  /// Closes the open table and writes or shares its vtable; the returned offset is what a parent
  /// table or the builder's Finish takes.
  /// </summary>
  public static Offset<NotifyFulfillmentRequest> EndNotifyFulfillmentRequest(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<NotifyFulfillmentRequest>(o);
  }
};


/// Response Message to Notify Traditional Plugin of Fulfillment Status
public sealed class NotifyFulfillmentResponse : Table {
  public static NotifyFulfillmentResponse GetRootAsNotifyFulfillmentResponse(ByteBuffer _bb) { return GetRootAsNotifyFulfillmentResponse(_bb, new NotifyFulfillmentResponse()); }
  public static NotifyFulfillmentResponse GetRootAsNotifyFulfillmentResponse(ByteBuffer _bb, NotifyFulfillmentResponse obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public NotifyFulfillmentResponse __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Null when the responder wrote no result string.
  /// </summary>
  public string Result { get { int o = __offset(4); return o != 0 ? __string(o + bb_pos) : null; } }
  /// <summary>
  /// Reads as Success whenever the slot is absent, so a response built without a status reports
  /// Success.
  /// </summary>
  public NotifyFulfillmentResponseStatus Status { get { int o = __offset(6); return o != 0 ? (NotifyFulfillmentResponseStatus)bb.GetShort(o + bb_pos) : NotifyFulfillmentResponseStatus.Success; } }

  public static Offset<NotifyFulfillmentResponse> CreateNotifyFulfillmentResponse(FlatBufferBuilder builder,
      StringOffset result = default(StringOffset),
      NotifyFulfillmentResponseStatus status = NotifyFulfillmentResponseStatus.Success) {
    // Two slots: result at index 0 and status at index 1, matching vtable offsets 4 and 6 in the
    // getters.
    builder.StartObject(2);
    NotifyFulfillmentResponse.AddResult(builder, result);
    NotifyFulfillmentResponse.AddStatus(builder, status);
    return NotifyFulfillmentResponse.EndNotifyFulfillmentResponse(builder);
  }

  public static void StartNotifyFulfillmentResponse(FlatBufferBuilder builder) { builder.StartObject(2); }
  public static void AddResult(FlatBufferBuilder builder, StringOffset resultOffset) { builder.AddOffset(0, resultOffset.Value, 0); }
  /// <summary>
  /// A status whose short equals 0 is skipped and falls back to Success when read.
  /// </summary>
  public static void AddStatus(FlatBufferBuilder builder, NotifyFulfillmentResponseStatus status) { builder.AddShort(1, (short)status, 0); }
  public static Offset<NotifyFulfillmentResponse> EndNotifyFulfillmentResponse(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<NotifyFulfillmentResponse>(o);
  }

};


/// Update Cursor Data
public sealed class UpdateCursor : Table {
  public static UpdateCursor GetRootAsUpdateCursor(ByteBuffer _bb) { return GetRootAsUpdateCursor(_bb, new UpdateCursor()); }
  public static UpdateCursor GetRootAsUpdateCursor(ByteBuffer _bb, UpdateCursor obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public UpdateCursor __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Slot index n maps to vtable offset 4 + 2n, so InstanceId is index 0 and Cursor is index 1;
  /// both read as 0 when absent.
  /// </summary>
  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Cursor { get { int o = __offset(6); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<UpdateCursor> CreateUpdateCursor(FlatBufferBuilder builder,
      int instanceId = 0,
      int cursor = 0) {
    builder.StartObject(2);
    // Both fields are 4-byte ints and are added in reverse slot order, which readers never see
    // because reads go by index. A value of 0 is not stored and still reads back as 0.
    UpdateCursor.AddCursor(builder, cursor);
    UpdateCursor.AddInstanceId(builder, instanceId);
    return UpdateCursor.EndUpdateCursor(builder);
  }

  public static void StartUpdateCursor(FlatBufferBuilder builder) { builder.StartObject(2); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static void AddCursor(FlatBufferBuilder builder, int cursor) { builder.AddInt(1, cursor, 0); }
  public static Offset<UpdateCursor> EndUpdateCursor(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<UpdateCursor>(o);
  }
};


/// Request Message to Poll Traditional Plugin for Purchase Updates
public sealed class GetPurchaseUpdatesRequest : Table {
  public static GetPurchaseUpdatesRequest GetRootAsGetPurchaseUpdatesRequest(ByteBuffer _bb) { return GetRootAsGetPurchaseUpdatesRequest(_bb, new GetPurchaseUpdatesRequest()); }
  public static GetPurchaseUpdatesRequest GetRootAsGetPurchaseUpdatesRequest(ByteBuffer _bb, GetPurchaseUpdatesRequest obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public GetPurchaseUpdatesRequest __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Allocates a new accessor on each read; GetCredentials reuses one instead.
  /// </summary>
  public CredentialsCache Credentials { get { return GetCredentials(new CredentialsCache()); } }
  public CredentialsCache GetCredentials(CredentialsCache obj) { int o = __offset(4); return o != 0 ? obj.__init(__indirect(o + bb_pos), bb) : null; }
  public SyncPointData SyncPoint { get { return GetSyncPoint(new SyncPointData()); } }
  /// <summary>
  /// Slot 1, at vtable offset 6; null when no sync point was given, so readers must check before
  /// use.
  /// </summary>
  public SyncPointData GetSyncPoint(SyncPointData obj) { int o = __offset(6); return o != 0 ? obj.__init(__indirect(o + bb_pos), bb) : null; }

  public static Offset<GetPurchaseUpdatesRequest> CreateGetPurchaseUpdatesRequest(FlatBufferBuilder builder,
      Offset<CredentialsCache> credentials = default(Offset<CredentialsCache>),
      Offset<SyncPointData> syncPoint = default(Offset<SyncPointData>)) {
    // Both child tables must be finished before this call, since no other object may be open while
    // this one is built.
    builder.StartObject(2);
    GetPurchaseUpdatesRequest.AddSyncPoint(builder, syncPoint);
    GetPurchaseUpdatesRequest.AddCredentials(builder, credentials);
    return GetPurchaseUpdatesRequest.EndGetPurchaseUpdatesRequest(builder);
  }

  public static void StartGetPurchaseUpdatesRequest(FlatBufferBuilder builder) { builder.StartObject(2); }
  public static void AddCredentials(FlatBufferBuilder builder, Offset<CredentialsCache> credentialsOffset) { builder.AddOffset(0, credentialsOffset.Value, 0); }
  /// <summary>
  /// A default offset of 0 leaves the slot out, and the sync point then reads back as null.
  /// </summary>
  public static void AddSyncPoint(FlatBufferBuilder builder, Offset<SyncPointData> syncPointOffset) { builder.AddOffset(1, syncPointOffset.Value, 0); }
  public static Offset<GetPurchaseUpdatesRequest> EndGetPurchaseUpdatesRequest(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<GetPurchaseUpdatesRequest>(o);
  }
};


/// Response Message for Purchase Updates
public sealed class GetPurchaseUpdatesResponse : Table {
  public static GetPurchaseUpdatesResponse GetRootAsGetPurchaseUpdatesResponse(ByteBuffer _bb) { return GetRootAsGetPurchaseUpdatesResponse(_bb, new GetPurchaseUpdatesResponse()); }
  public static GetPurchaseUpdatesResponse GetRootAsGetPurchaseUpdatesResponse(ByteBuffer _bb, GetPurchaseUpdatesResponse obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public GetPurchaseUpdatesResponse __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public SyncPointData SyncPoint { get { return GetSyncPoint(new SyncPointData()); } }
  /// <summary>
  /// Slot 0 here, unlike the request, where the sync point sits in slot 1.
  /// </summary>
  public SyncPointData GetSyncPoint(SyncPointData obj) { int o = __offset(4); return o != 0 ? obj.__init(__indirect(o + bb_pos), bb) : null; }
  /// <summary>
  /// Allocates a new Receipt accessor per element; use the two-argument overload when looping up to
  /// UpdatesLength.
  /// </summary>
  public Receipt GetUpdates(int j) { return GetUpdates(new Receipt(), j); }
  /// <summary>
  /// __vector(o) gives the position of the first element, and each element is a 4-byte relative
  /// offset. Element j therefore lies at start + j*4, and __indirect follows it to the receipt
  /// table. For example, j = 2 reads the offset 8 bytes past the start. j must be from 0 to
  /// UpdatesLength - 1, and the method returns null when no vector was written.
  /// </summary>
  public Receipt GetUpdates(Receipt obj, int j) { int o = __offset(6); return o != 0 ? obj.__init(__indirect(__vector(o) + j * 4), bb) : null; }
  /// <summary>
  /// Reads the element count stored just before the vector and is 0 when the field is absent, so an
  /// empty list and a missing list look the same.
  /// </summary>
  public int UpdatesLength { get { int o = __offset(6); return o != 0 ? __vector_len(o) : 0; } }
  /// <summary>
  /// An absent status reads as Success.
  /// </summary>
  public GetPurchaseUpdatesResponseStatus Status { get { int o = __offset(8); return o != 0 ? (GetPurchaseUpdatesResponseStatus)bb.GetShort(o + bb_pos) : GetPurchaseUpdatesResponseStatus.Success; } }

  public static Offset<GetPurchaseUpdatesResponse> CreateGetPurchaseUpdatesResponse(FlatBufferBuilder builder,
      Offset<SyncPointData> syncPoint = default(Offset<SyncPointData>),
      VectorOffset updates = default(VectorOffset),
      GetPurchaseUpdatesResponseStatus status = GetPurchaseUpdatesResponseStatus.Success) {
    // The updates vector and sync point offsets are added before the status short; each must be
    // finished before StartObject.
    builder.StartObject(3);
    GetPurchaseUpdatesResponse.AddUpdates(builder, updates);
    GetPurchaseUpdatesResponse.AddSyncPoint(builder, syncPoint);
    GetPurchaseUpdatesResponse.AddStatus(builder, status);
    return GetPurchaseUpdatesResponse.EndGetPurchaseUpdatesResponse(builder);
  }

  public static void StartGetPurchaseUpdatesResponse(FlatBufferBuilder builder) { builder.StartObject(3); }
  public static void AddSyncPoint(FlatBufferBuilder builder, Offset<SyncPointData> syncPointOffset) { builder.AddOffset(0, syncPointOffset.Value, 0); }
  public static void AddUpdates(FlatBufferBuilder builder, VectorOffset updatesOffset) { builder.AddOffset(1, updatesOffset.Value, 0); }
  /// <summary>
  /// Elements are 4 bytes with 4-byte alignment. The builder writes from the back, so the loop adds
  /// the last offset first. With three receipts it adds data[2], data[1] and data[0], and
  /// GetUpdates(0) then returns data[0]. Every receipt must be finished before the vector starts,
  /// and an empty array yields a vector of length 0.
  /// </summary>
  public static VectorOffset CreateUpdatesVector(FlatBufferBuilder builder, Offset<Receipt>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
  /// <summary>
  /// For the step-by-step path, add numElems offsets in reverse order with builder.AddOffset, then
  /// call builder.EndVector and pass its result to AddUpdates. All of this must happen before
  /// StartGetPurchaseUpdatesResponse.
  /// </summary>
  public static void StartUpdatesVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
  public static void AddStatus(FlatBufferBuilder builder, GetPurchaseUpdatesResponseStatus status) { builder.AddShort(2, (short)status, 0); }
  public static Offset<GetPurchaseUpdatesResponse> EndGetPurchaseUpdatesResponse(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<GetPurchaseUpdatesResponse>(o);
  }

};


/// Request Message to figure out if we are a Prime User
public sealed class GetSessionRequest : Table {
  public static GetSessionRequest GetRootAsGetSessionRequest(ByteBuffer _bb) { return GetRootAsGetSessionRequest(_bb, new GetSessionRequest()); }
  public static GetSessionRequest GetRootAsGetSessionRequest(ByteBuffer _bb, GetSessionRequest obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public GetSessionRequest __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// The only field in the request; null when no client id was written.
  /// </summary>
  public string ClientId { get { int o = __offset(4); return o != 0 ? __string(o + bb_pos) : null; } }

  public static Offset<GetSessionRequest> CreateGetSessionRequest(FlatBufferBuilder builder,
      StringOffset clientId = default(StringOffset)) {
    // One slot; the client id string must be created before this call.
    builder.StartObject(1);
    GetSessionRequest.AddClientId(builder, clientId);
    return GetSessionRequest.EndGetSessionRequest(builder);
  }

  public static void StartGetSessionRequest(FlatBufferBuilder builder) { builder.StartObject(1); }
  public static void AddClientId(FlatBufferBuilder builder, StringOffset clientIdOffset) { builder.AddOffset(0, clientIdOffset.Value, 0); }
  public static Offset<GetSessionRequest> EndGetSessionRequest(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<GetSessionRequest>(o);
  }
};


/// Response Message for Prime User State
public sealed class GetSessionResponse : Table {
  public static GetSessionResponse GetRootAsGetSessionResponse(ByteBuffer _bb) { return GetRootAsGetSessionResponse(_bb, new GetSessionResponse()); }
  public static GetSessionResponse GetRootAsGetSessionResponse(ByteBuffer _bb, GetSessionResponse obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public GetSessionResponse __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Null when the user table is absent.
  /// </summary>
  public TwitchUser User { get { return GetUser(new TwitchUser()); } }
  public TwitchUser GetUser(TwitchUser obj) { int o = __offset(4); return o != 0 ? obj.__init(__indirect(o + bb_pos), bb) : null; }
  /// <summary>
  /// Null when no entitlement string was written.
  /// </summary>
  public string Entitlement { get { int o = __offset(6); return o != 0 ? __string(o + bb_pos) : null; } }
  /// <summary>
  /// An absent status, or one equal to the builder default 0, reads as Success.
  /// </summary>
  public GetSessionResponseStatus Status { get { int o = __offset(8); return o != 0 ? (GetSessionResponseStatus)bb.GetShort(o + bb_pos) : GetSessionResponseStatus.Success; } }

  public static Offset<GetSessionResponse> CreateGetSessionResponse(FlatBufferBuilder builder,
      Offset<TwitchUser> user = default(Offset<TwitchUser>),
      StringOffset entitlement = default(StringOffset),
      GetSessionResponseStatus status = GetSessionResponseStatus.Success) {
    // The entitlement string and the user table are both 4-byte offsets, added ahead of the status
    // short; each must exist before StartObject.
    builder.StartObject(3);
    GetSessionResponse.AddEntitlement(builder, entitlement);
    GetSessionResponse.AddUser(builder, user);
    GetSessionResponse.AddStatus(builder, status);
    return GetSessionResponse.EndGetSessionResponse(builder);
  }

  public static void StartGetSessionResponse(FlatBufferBuilder builder) { builder.StartObject(3); }
  public static void AddUser(FlatBufferBuilder builder, Offset<TwitchUser> userOffset) { builder.AddOffset(0, userOffset.Value, 0); }
  public static void AddEntitlement(FlatBufferBuilder builder, StringOffset entitlementOffset) { builder.AddOffset(1, entitlementOffset.Value, 0); }
  public static void AddStatus(FlatBufferBuilder builder, GetSessionResponseStatus status) { builder.AddShort(2, (short)status, 0); }
  public static Offset<GetSessionResponse> EndGetSessionResponse(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<GetSessionResponse>(o);
  }

};


/// Event fired to close overlay on a client
public sealed class CloseOverlayEvent : Table {
  public static CloseOverlayEvent GetRootAsCloseOverlayEvent(ByteBuffer _bb) { return GetRootAsCloseOverlayEvent(_bb, new CloseOverlayEvent()); }
  public static CloseOverlayEvent GetRootAsCloseOverlayEvent(ByteBuffer _bb, CloseOverlayEvent obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public CloseOverlayEvent __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Reads 0 when the slot is absent.
  /// </summary>
  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<CloseOverlayEvent> CreateCloseOverlayEvent(FlatBufferBuilder builder,
      int instanceId = 0) {
    builder.StartObject(1);
    // An instance id of 0 equals the default and is not stored, yet it still reads back as 0.
    CloseOverlayEvent.AddInstanceId(builder, instanceId);
    return CloseOverlayEvent.EndCloseOverlayEvent(builder);
  }

  public static void StartCloseOverlayEvent(FlatBufferBuilder builder) { builder.StartObject(1); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static Offset<CloseOverlayEvent> EndCloseOverlayEvent(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<CloseOverlayEvent>(o);
  }
};


/// Event fired to refresh overlay on a client
public sealed class DEPRECATED_RefreshOverlayEvent : Table {
  public static DEPRECATED_RefreshOverlayEvent GetRootAsDEPRECATED_RefreshOverlayEvent(ByteBuffer _bb) { return GetRootAsDEPRECATED_RefreshOverlayEvent(_bb, new DEPRECATED_RefreshOverlayEvent()); }
  public static DEPRECATED_RefreshOverlayEvent GetRootAsDEPRECATED_RefreshOverlayEvent(ByteBuffer _bb, DEPRECATED_RefreshOverlayEvent obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public DEPRECATED_RefreshOverlayEvent __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Same layout as the close event: one int in slot 0 that defaults to 0.
  /// </summary>
  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<DEPRECATED_RefreshOverlayEvent> CreateDEPRECATED_RefreshOverlayEvent(FlatBufferBuilder builder,
      int instanceId = 0) {
    builder.StartObject(1);
    // An instance id of 0 is skipped, like every default-valued slot.
    DEPRECATED_RefreshOverlayEvent.AddInstanceId(builder, instanceId);
    return DEPRECATED_RefreshOverlayEvent.EndDEPRECATED_RefreshOverlayEvent(builder);
  }

  public static void StartDEPRECATED_RefreshOverlayEvent(FlatBufferBuilder builder) { builder.StartObject(1); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static Offset<DEPRECATED_RefreshOverlayEvent> EndDEPRECATED_RefreshOverlayEvent(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<DEPRECATED_RefreshOverlayEvent>(o);
  }
};


/// Event fired to notify overlay of failure
public sealed class OverlayFailureEvent : Table {
  public static OverlayFailureEvent GetRootAsOverlayFailureEvent(ByteBuffer _bb) { return GetRootAsOverlayFailureEvent(_bb, new OverlayFailureEvent()); }
  public static OverlayFailureEvent GetRootAsOverlayFailureEvent(ByteBuffer _bb, OverlayFailureEvent obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public OverlayFailureEvent __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Same single-int layout; 0 when absent.
  /// </summary>
  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<OverlayFailureEvent> CreateOverlayFailureEvent(FlatBufferBuilder builder,
      int instanceId = 0) {
    builder.StartObject(1);
    // A zero instance id leaves the slot empty and reads back as 0.
    OverlayFailureEvent.AddInstanceId(builder, instanceId);
    return OverlayFailureEvent.EndOverlayFailureEvent(builder);
  }

  public static void StartOverlayFailureEvent(FlatBufferBuilder builder) { builder.StartObject(1); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static Offset<OverlayFailureEvent> EndOverlayFailureEvent(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<OverlayFailureEvent>(o);
  }
};


/// In-Game Offer Response
public sealed class Product : Table {
  public static Product GetRootAsProduct(ByteBuffer _bb) { return GetRootAsProduct(_bb, new Product()); }
  public static Product GetRootAsProduct(ByteBuffer _bb, Product obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public Product __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Slots 0 to 4 are strings at vtable offsets 4 to 12, each null when absent.
  /// </summary>
  public string Sku { get { int o = __offset(4); return o != 0 ? __string(o + bb_pos) : null; } }
  public string Description { get { int o = __offset(6); return o != 0 ? __string(o + bb_pos) : null; } }
  public string Price { get { int o = __offset(8); return o != 0 ? __string(o + bb_pos) : null; } }
  public string SmallIconUrl { get { int o = __offset(10); return o != 0 ? __string(o + bb_pos) : null; } }
  public string Title { get { int o = __offset(12); return o != 0 ? __string(o + bb_pos) : null; } }
  /// <summary>
  /// Slot 5 at vtable offset 14; reads as Consumable when absent.
  /// </summary>
  public ProductType ProductType { get { int o = __offset(14); return o != 0 ? (ProductType)bb.GetShort(o + bb_pos) : ProductType.Consumable; } }

  /// <summary>
  /// All five string offsets must be created before the call; any left at default are omitted and
  /// read back as null.
  /// </summary>
  public static Offset<Product> CreateProduct(FlatBufferBuilder builder,
      StringOffset sku = default(StringOffset),
      StringOffset description = default(StringOffset),
      StringOffset price = default(StringOffset),
      StringOffset smallIconUrl = default(StringOffset),
      StringOffset title = default(StringOffset),
      ProductType productType = ProductType.Consumable) {
    // Six slots, indices 0 to 5, matching vtable offsets 4 to 14 in the getters.
    builder.StartObject(6);
    // Strings are added from the last slot to the first, with the product type short last. Reads
    // go by slot, so this order does not matter to readers.
    Product.AddTitle(builder, title);
    Product.AddSmallIconUrl(builder, smallIconUrl);
    Product.AddPrice(builder, price);
    Product.AddDescription(builder, description);
    Product.AddSku(builder, sku);
    Product.AddProductType(builder, productType);
    return Product.EndProduct(builder);
  }

  public static void StartProduct(FlatBufferBuilder builder) { builder.StartObject(6); }
  public static void AddSku(FlatBufferBuilder builder, StringOffset skuOffset) { builder.AddOffset(0, skuOffset.Value, 0); }
  public static void AddDescription(FlatBufferBuilder builder, StringOffset descriptionOffset) { builder.AddOffset(1, descriptionOffset.Value, 0); }
  public static void AddPrice(FlatBufferBuilder builder, StringOffset priceOffset) { builder.AddOffset(2, priceOffset.Value, 0); }
  public static void AddSmallIconUrl(FlatBufferBuilder builder, StringOffset smallIconUrlOffset) { builder.AddOffset(3, smallIconUrlOffset.Value, 0); }
  public static void AddTitle(FlatBufferBuilder builder, StringOffset titleOffset) { builder.AddOffset(4, titleOffset.Value, 0); }
  /// <summary>
  /// A product type whose short is 0 is not written, and the getter then supplies Consumable.
  /// </summary>
  public static void AddProductType(FlatBufferBuilder builder, ProductType productType) { builder.AddShort(5, (short)productType, 0); }
  public static Offset<Product> EndProduct(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<Product>(o);
  }
};


}
