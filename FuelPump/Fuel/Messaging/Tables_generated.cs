/*
 * The tables the other message files refer to, in the same generated style: MessageHeader, sent
 * before every message body to name its request and type; Receipt, one purchase; SyncPointData, the
 * point from which purchase updates continue; TwitchUser, the signed-in user a session reports.
 * Fields that were never written read back as null, zero or the enum default.
 */
namespace Fuel.Messaging
{
using FlatBuffers;

/// <summary>
/// Reads a header in place from a ByteBuffer: each property looks its field up through the table's
/// vtable on every access, so the buffer must stay unchanged while the object is in use.
/// </summary>
public sealed class MessageHeader : Table {
  public static MessageHeader GetRootAsMessageHeader(ByteBuffer _bb) { return GetRootAsMessageHeader(_bb, new MessageHeader()); }
  /// <summary>
  /// The int at the buffer's Position is the root table's distance from Position; for example
  /// Position 8 holding 16 puts the table at byte 24. Passing obj reuses an existing accessor
  /// instead of allocating one.
  /// </summary>
  public static MessageHeader GetRootAsMessageHeader(ByteBuffer _bb, MessageHeader obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  /// <summary>
  /// Only repoints the accessor, so a reused object stops reading the table it was on before.
  /// </summary>
  public MessageHeader __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// The id of the request this message belongs to; a reply carries the id of its request.
  /// </summary>
  public string RequestId { get { int o = __offset(4); return o != 0 ? __string(o + bb_pos) : null; } }
  /// <summary>
  /// Vtable slots are 2 bytes apart starting at 4: field index i sits at 4 + 2i, so Flags, index 1,
  /// is slot 6. A result of 0 means the field was never written.
  /// </summary>
  public int Flags { get { int o = __offset(6); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  /// <summary>
  /// Stored as one byte; the cast keeps any byte, so a value with no named Message member comes
  /// through as an unnamed enum value.
  /// </summary>
  public Message MessageType { get { int o = __offset(8); return o != 0 ? (Message)bb.Get(o + bb_pos) : Message.NONE; } }

  /// <summary>
  /// requestId must come from builder.CreateString before this call, because the builder cannot
  /// start a string while a table is open.
  /// </summary>
  public static Offset<MessageHeader> CreateMessageHeader(FlatBufferBuilder builder,
      StringOffset requestId = default(StringOffset),
      int flags = 0,
      Message messageType = Message.NONE) {
    // Fields are added largest first, and the slot index in each Add, not this order, decides
    // where the reader finds them.
    builder.StartObject(3);
    MessageHeader.AddFlags(builder, flags);
    MessageHeader.AddRequestId(builder, requestId);
    MessageHeader.AddMessageType(builder, messageType);
    return MessageHeader.EndMessageHeader(builder);
  }

  public static void StartMessageHeader(FlatBufferBuilder builder) { builder.StartObject(3); }
  /// <summary>
  /// The last argument is the default: a value equal to it is normally not written, so
  /// default(StringOffset), whose Value is 0, leaves RequestId out and it reads back as null.
  /// </summary>
  public static void AddRequestId(FlatBufferBuilder builder, StringOffset requestIdOffset) { builder.AddOffset(0, requestIdOffset.Value, 0); }
  public static void AddFlags(FlatBufferBuilder builder, int flags) { builder.AddInt(1, flags, 0); }
  public static void AddMessageType(FlatBufferBuilder builder, Message messageType) { builder.AddByte(2, (byte)messageType, 0); }
  public static Offset<MessageHeader> EndMessageHeader(FlatBufferBuilder builder) {
    // EndObject writes the vtable and gives the table's position; the Offset wrapper only types it
    // for passing to a parent's Create or Finish call.
    int o = builder.EndObject();
    return new Offset<MessageHeader>(o);
  }
};

public sealed class Receipt : Table {
  public static Receipt GetRootAsReceipt(ByteBuffer _bb) { return GetRootAsReceipt(_bb, new Receipt()); }
  public static Receipt GetRootAsReceipt(ByteBuffer _bb, Receipt obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public Receipt __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public string ReceiptId { get { int o = __offset(4); return o != 0 ? __string(o + bb_pos) : null; } }
  public string Sku { get { int o = __offset(6); return o != 0 ? __string(o + bb_pos) : null; } }
  /// <summary>
  /// Stored as 16 bits by AddProductType; an unwritten field reads as ProductType.Consumable.
  /// </summary>
  public ProductType ProductType { get { int o = __offset(8); return o != 0 ? (ProductType)bb.GetShort(o + bb_pos) : ProductType.Consumable; } }
  /// <summary>
  /// Milliseconds since 1970; 0 when unknown, and a receipt never cancelled has CancelDate 0.
  /// </summary>
  public ulong PurchaseDate { get { int o = __offset(10); return o != 0 ? bb.GetUlong(o + bb_pos) : (ulong)0; } }
  /// <summary>
  /// An unwritten date and a written 0 read back alike, because 0 equals the default the builder
  /// skips.
  /// </summary>
  public ulong CancelDate { get { int o = __offset(12); return o != 0 ? bb.GetUlong(o + bb_pos) : (ulong)0; } }

  public static Offset<Receipt> CreateReceipt(FlatBufferBuilder builder,
      StringOffset receiptId = default(StringOffset),
      StringOffset sku = default(StringOffset),
      ProductType productType = ProductType.Consumable,
      ulong purchaseDate = 0,
      ulong cancelDate = 0) {
    // The two 8-byte dates go in first, then the string offsets, then the 16-bit type, keeping
    // alignment padding small.
    builder.StartObject(5);
    Receipt.AddCancelDate(builder, cancelDate);
    Receipt.AddPurchaseDate(builder, purchaseDate);
    Receipt.AddSku(builder, sku);
    Receipt.AddReceiptId(builder, receiptId);
    Receipt.AddProductType(builder, productType);
    return Receipt.EndReceipt(builder);
  }

  public static void StartReceipt(FlatBufferBuilder builder) { builder.StartObject(5); }
  public static void AddReceiptId(FlatBufferBuilder builder, StringOffset receiptIdOffset) { builder.AddOffset(0, receiptIdOffset.Value, 0); }
  public static void AddSku(FlatBufferBuilder builder, StringOffset skuOffset) { builder.AddOffset(1, skuOffset.Value, 0); }
  public static void AddProductType(FlatBufferBuilder builder, ProductType productType) { builder.AddShort(2, (short)productType, 0); }
  public static void AddPurchaseDate(FlatBufferBuilder builder, ulong purchaseDate) { builder.AddUlong(3, purchaseDate, 0); }
  /// <summary>
  /// Index 4 maps to slot 4 + 2*4 = 12, the slot CancelDate reads.
  /// </summary>
  public static void AddCancelDate(FlatBufferBuilder builder, ulong cancelDate) { builder.AddUlong(4, cancelDate, 0); }
  public static Offset<Receipt> EndReceipt(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<Receipt>(o);
  }
};

public sealed class SyncPointData : Table {
  public static SyncPointData GetRootAsSyncPointData(ByteBuffer _bb) { return GetRootAsSyncPointData(_bb, new SyncPointData()); }
  public static SyncPointData GetRootAsSyncPointData(ByteBuffer _bb, SyncPointData obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public SyncPointData __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public string SyncToken { get { int o = __offset(4); return o != 0 ? __string(o + bb_pos) : null; } }
  public ulong Timestamp { get { int o = __offset(6); return o != 0 ? bb.GetUlong(o + bb_pos) : (ulong)0; } }

  public static Offset<SyncPointData> CreateSyncPointData(FlatBufferBuilder builder,
      StringOffset syncToken = default(StringOffset),
      ulong timestamp = 0) {
    // Timestamp, the 8-byte field, is added before the token's offset.
    builder.StartObject(2);
    SyncPointData.AddTimestamp(builder, timestamp);
    SyncPointData.AddSyncToken(builder, syncToken);
    return SyncPointData.EndSyncPointData(builder);
  }

  public static void StartSyncPointData(FlatBufferBuilder builder) { builder.StartObject(2); }
  /// <summary>
  /// syncTokenOffset must be created before StartSyncPointData, as with every string in these
  /// tables.
  /// </summary>
  public static void AddSyncToken(FlatBufferBuilder builder, StringOffset syncTokenOffset) { builder.AddOffset(0, syncTokenOffset.Value, 0); }
  public static void AddTimestamp(FlatBufferBuilder builder, ulong timestamp) { builder.AddUlong(1, timestamp, 0); }
  public static Offset<SyncPointData> EndSyncPointData(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<SyncPointData>(o);
  }
};

public sealed class TwitchUser : Table {
  public static TwitchUser GetRootAsTwitchUser(ByteBuffer _bb) { return GetRootAsTwitchUser(_bb, new TwitchUser()); }
  public static TwitchUser GetRootAsTwitchUser(ByteBuffer _bb, TwitchUser obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public TwitchUser __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Each string reads as null when unwritten, while a written empty string reads as empty, so the
  /// two can be told apart.
  /// </summary>
  public string AccessToken { get { int o = __offset(4); return o != 0 ? __string(o + bb_pos) : null; } }
  public string Logo { get { int o = __offset(6); return o != 0 ? __string(o + bb_pos) : null; } }
  public string Username { get { int o = __offset(8); return o != 0 ? __string(o + bb_pos) : null; } }
  public string DisplayName { get { int o = __offset(10); return o != 0 ? __string(o + bb_pos) : null; } }
  public string Tuid { get { int o = __offset(12); return o != 0 ? __string(o + bb_pos) : null; } }
  /// <summary>
  /// When the access token was made, in milliseconds since 1970.
  /// </summary>
  public ulong AccessTokenCreationTimestamp { get { int o = __offset(14); return o != 0 ? bb.GetUlong(o + bb_pos) : (ulong)0; } }

  public static Offset<TwitchUser> CreateTwitchUser(FlatBufferBuilder builder,
      StringOffset accessToken = default(StringOffset),
      StringOffset logo = default(StringOffset),
      StringOffset username = default(StringOffset),
      StringOffset displayName = default(StringOffset),
      StringOffset tuid = default(StringOffset),
      ulong accessTokenCreationTimestamp = 0) {
    // Six slots, indices 0 to 5; the only 8-byte field, the timestamp, is added first, then the
    // strings from the last index to the first.
    builder.StartObject(6);
    TwitchUser.AddAccessTokenCreationTimestamp(builder, accessTokenCreationTimestamp);
    TwitchUser.AddTuid(builder, tuid);
    TwitchUser.AddDisplayName(builder, displayName);
    TwitchUser.AddUsername(builder, username);
    TwitchUser.AddLogo(builder, logo);
    TwitchUser.AddAccessToken(builder, accessToken);
    return TwitchUser.EndTwitchUser(builder);
  }

  public static void StartTwitchUser(FlatBufferBuilder builder) { builder.StartObject(6); }
  /// <summary>
  /// Indices 0 to 5 map to slots 4 to 14: AccessToken at index 0 is slot 4 and Tuid at index 4 is
  /// slot 12, matching the getters.
  /// </summary>
  public static void AddAccessToken(FlatBufferBuilder builder, StringOffset accessTokenOffset) { builder.AddOffset(0, accessTokenOffset.Value, 0); }
  public static void AddLogo(FlatBufferBuilder builder, StringOffset logoOffset) { builder.AddOffset(1, logoOffset.Value, 0); }
  public static void AddUsername(FlatBufferBuilder builder, StringOffset usernameOffset) { builder.AddOffset(2, usernameOffset.Value, 0); }
  public static void AddDisplayName(FlatBufferBuilder builder, StringOffset displayNameOffset) { builder.AddOffset(3, displayNameOffset.Value, 0); }
  public static void AddTuid(FlatBufferBuilder builder, StringOffset tuidOffset) { builder.AddOffset(4, tuidOffset.Value, 0); }
  public static void AddAccessTokenCreationTimestamp(FlatBufferBuilder builder, ulong accessTokenCreationTimestamp) { builder.AddUlong(5, accessTokenCreationTimestamp, 0); }
  public static Offset<TwitchUser> EndTwitchUser(FlatBufferBuilder builder) {
    // The returned offset is what a parent message passes to its own Add call to hold this user.
    int o = builder.EndObject();
    return new Offset<TwitchUser>(o);
  }
};

}
