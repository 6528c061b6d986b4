/*
 * Defines FlatBuffers table types that read their fields lazily from a shared ByteBuffer, plus
 * static helpers that write the same tables into a FlatBufferBuilder. Reading starts at a
 * GetRootAs method, which turns the buffer's leading offset into a table position. Each property
 * then looks up its vtable slot and returns a default when that slot is empty. Writing runs the
 * other way: strings, vectors and child tables are finished first, then Start, the Add calls and
 * End produce an Offset, which the caller finishes into a buffer. Readers hold only bb and bb_pos,
 * so one instance can be re-pointed with __init.
 */
namespace Fuel.Messaging
{
	using FlatBuffers;
/// <summary>
/// Product listing reply: a vector of SKU strings that could not be served, a vector of Product
/// tables, and a 16-bit status, in slots 0, 1 and 2.
/// </summary>
public sealed class GetProductDataResponse : Table {
  public static GetProductDataResponse GetRootAsGetProductDataResponse(ByteBuffer _bb) { return GetRootAsGetProductDataResponse(_bb, new GetProductDataResponse()); }
  /// <summary>
  /// Reads the 32-bit offset at the buffer's current Position and adds Position, so a buffer at
  /// Position 0 whose first int is 12 yields a table starting at byte 12. Passing obj reuses that
  /// object instead of allocating a new one.
  /// </summary>
  public static GetProductDataResponse GetRootAsGetProductDataResponse(ByteBuffer _bb, GetProductDataResponse obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  /// <summary>
  /// Only re-points this reader at a position; nothing is copied or validated, so the same object
  /// can be recycled across messages.
  /// </summary>
  public GetProductDataResponse __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// __offset(4) is vtable slot 0 and returns 0 when the field was never written, which gives null
  /// here. Each element is a 4-byte offset, so j = 2 reads the entry 8 bytes past the vector start
  /// and follows it to the string. j is not range-checked here; keep it below
  /// UnavailableSkusLength.
  /// </summary>
  public string GetUnavailableSkus(int j) { int o = __offset(4); return o != 0 ? __string(__vector(o) + j * 4) : null; }
  /// <summary>
  /// An absent vector reads as length 0, so a loop bounded by this count simply does not run.
  /// </summary>
  public int UnavailableSkusLength { get { int o = __offset(4); return o != 0 ? __vector_len(o) : 0; } }
  public Product GetProducts(int j) { return GetProducts(new Product(), j); }
  /// <summary>
  /// Slot 1 holds offsets to Product tables; __indirect follows the one at index j and re-points
  /// obj there. Reusing one Product across a loop avoids an allocation per element, but each call
  /// overwrites the view the object held before.
  /// </summary>
  public Product GetProducts(Product obj, int j) { int o = __offset(6); return o != 0 ? obj.__init(__indirect(__vector(o) + j * 4), bb) : null; }
  public int ProductsLength { get { int o = __offset(6); return o != 0 ? __vector_len(o) : 0; } }
  /// <summary>
  /// Slot 2 is read as a 16-bit value and cast to the enum; when the slot is absent, for example
  /// because AddStatus skipped a zero value, Success is returned.
  /// </summary>
  public GetProductDataResponseStatus Status { get { int o = __offset(8); return o != 0 ? (GetProductDataResponseStatus)bb.GetShort(o + bb_pos) : GetProductDataResponseStatus.Success; } }

  /// <summary>
  /// The vectors passed in must already be built with the Create...Vector helpers, because a
  /// builder cannot start a child object while a table is open. A default VectorOffset has value 0,
  /// which AddOffset treats as its default and omits, so that field reads back as null or length 0.
  /// </summary>
  public static Offset<GetProductDataResponse> CreateGetProductDataResponse(FlatBufferBuilder builder,
      VectorOffset unavailableSkus = default(VectorOffset),
      VectorOffset products = default(VectorOffset),
      GetProductDataResponseStatus status = GetProductDataResponseStatus.Success) {
    // Three vtable slots are reserved; the Add calls below need not follow slot order, since each
    // one records its own slot number.
    builder.StartObject(3);
    GetProductDataResponse.AddProducts(builder, products);
    GetProductDataResponse.AddUnavailableSkus(builder, unavailableSkus);
    GetProductDataResponse.AddStatus(builder, status);
    return GetProductDataResponse.EndGetProductDataResponse(builder);
  }

  public static void StartGetProductDataResponse(FlatBufferBuilder builder) { builder.StartObject(3); }
  /// <summary>
  /// Slot 0; an offset of 0 equals the passed default and is not written.
  /// </summary>
  public static void AddUnavailableSkus(FlatBufferBuilder builder, VectorOffset unavailableSkusOffset) { builder.AddOffset(0, unavailableSkusOffset.Value, 0); }
  /// <summary>
  /// The builder fills its buffer from the end backwards, so elements are pushed last to first to
  /// come out in array order; 4 is both element size and alignment. Each StringOffset must come
  /// from a string created earlier on the same builder.
  /// </summary>
  public static VectorOffset CreateUnavailableSkusVector(FlatBufferBuilder builder, StringOffset[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
  /// <summary>
  /// After this call the caller must add numElems offsets in reverse order and then call
  /// builder.EndVector itself.
  /// </summary>
  public static void StartUnavailableSkusVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
  public static void AddProducts(FlatBufferBuilder builder, VectorOffset productsOffset) { builder.AddOffset(1, productsOffset.Value, 0); }
  /// <summary>
  /// Same reverse push as the SKU vector; each Product must have been ended on this builder before
  /// the vector starts.
  /// </summary>
  public static VectorOffset CreateProductsVector(FlatBufferBuilder builder, Offset<Product>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
  public static void StartProductsVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
  /// <summary>
  /// Slot 2 stored as a short; a status whose value is 0 matches the default and takes no space in
  /// the buffer.
  /// </summary>
  public static void AddStatus(FlatBufferBuilder builder, GetProductDataResponseStatus status) { builder.AddShort(2, (short)status, 0); }
  /// <summary>
  /// EndObject writes the vtable, or reuses an identical one already written, and returns this
  /// table's position. The Offset is meaningful only on the builder that made it.
  /// </summary>
  public static Offset<GetProductDataResponse> EndGetProductDataResponse(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<GetProductDataResponse>(o);
  }
};


/// <summary>
/// Purchase request: a nested CredentialsCache table in slot 0 and the SKU string in slot 1.
/// </summary>
public sealed class PurchaseRequest : Table {
  public static PurchaseRequest GetRootAsPurchaseRequest(ByteBuffer _bb) { return GetRootAsPurchaseRequest(_bb, new PurchaseRequest()); }
  public static PurchaseRequest GetRootAsPurchaseRequest(ByteBuffer _bb, PurchaseRequest obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public PurchaseRequest __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// Allocates a new CredentialsCache on every read; inside loops, call GetCredentials with a
  /// reused object instead.
  /// </summary>
  public CredentialsCache Credentials { get { return GetCredentials(new CredentialsCache()); } }
  /// <summary>
  /// Slot 0 stores a relative offset to the child table; __indirect resolves it to an absolute
  /// position, and the child is handed the same bb reference as this table.
  /// </summary>
  public CredentialsCache GetCredentials(CredentialsCache obj) { int o = __offset(4); return o != 0 ? obj.__init(__indirect(o + bb_pos), bb) : null; }
  /// <summary>
  /// Returns null when the SKU slot was never written.
  /// </summary>
  public string Sku { get { int o = __offset(6); return o != 0 ? __string(o + bb_pos) : null; } }

  /// <summary>
  /// Credentials and sku must be created on the builder before this call; leaving either at its
  /// default omits that field, and readers then see null.
  /// </summary>
  public static Offset<PurchaseRequest> CreatePurchaseRequest(FlatBufferBuilder builder,
      Offset<CredentialsCache> credentials = default(Offset<CredentialsCache>),
      StringOffset sku = default(StringOffset)) {
    builder.StartObject(2);
    // Both fields are 4-byte offsets, so adding sku before credentials changes only the byte
    // layout, not what readers get from each slot.
    PurchaseRequest.AddSku(builder, sku);
    PurchaseRequest.AddCredentials(builder, credentials);
    return PurchaseRequest.EndPurchaseRequest(builder);
  }

  /// <summary>
  /// Opens a two-slot table; between this call and EndPurchaseRequest only Add calls for this table
  /// may run.
  /// </summary>
  public static void StartPurchaseRequest(FlatBufferBuilder builder) { builder.StartObject(2); }
  public static void AddCredentials(FlatBufferBuilder builder, Offset<CredentialsCache> credentialsOffset) { builder.AddOffset(0, credentialsOffset.Value, 0); }
  public static void AddSku(FlatBufferBuilder builder, StringOffset skuOffset) { builder.AddOffset(1, skuOffset.Value, 0); }
  public static Offset<PurchaseRequest> EndPurchaseRequest(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<PurchaseRequest>(o);
  }
};


/// <summary>
/// Purchase reply: an optional Receipt table in slot 0 and a 16-bit status in slot 1.
/// </summary>
public sealed class PurchaseResponse : Table {
  public static PurchaseResponse GetRootAsPurchaseResponse(ByteBuffer _bb) { return GetRootAsPurchaseResponse(_bb, new PurchaseResponse()); }
  public static PurchaseResponse GetRootAsPurchaseResponse(ByteBuffer _bb, PurchaseResponse obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public PurchaseResponse __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public Receipt Receipt { get { return GetReceipt(new Receipt()); } }
  /// <summary>
  /// Returns null when no receipt was written; nothing here ties the receipt's presence to Status,
  /// so callers check for null whatever the status says.
  /// </summary>
  public Receipt GetReceipt(Receipt obj) { int o = __offset(4); return o != 0 ? obj.__init(__indirect(o + bb_pos), bb) : null; }
  /// <summary>
  /// An absent status, including one skipped because its value was 0, reads back as Success.
  /// </summary>
  public PurchaseResponseStatus Status { get { int o = __offset(6); return o != 0 ? (PurchaseResponseStatus)bb.GetShort(o + bb_pos) : PurchaseResponseStatus.Success; } }

  public static Offset<PurchaseResponse> CreatePurchaseResponse(FlatBufferBuilder builder,
      Offset<Receipt> receipt = default(Offset<Receipt>),
      PurchaseResponseStatus status = PurchaseResponseStatus.Success) {
    // Receipt must already be ended on this builder; the offset is added before the smaller status
    // field.
    builder.StartObject(2);
    PurchaseResponse.AddReceipt(builder, receipt);
    PurchaseResponse.AddStatus(builder, status);
    return PurchaseResponse.EndPurchaseResponse(builder);
  }

  public static void StartPurchaseResponse(FlatBufferBuilder builder) { builder.StartObject(2); }
  public static void AddReceipt(FlatBufferBuilder builder, Offset<Receipt> receiptOffset) { builder.AddOffset(0, receiptOffset.Value, 0); }
  public static void AddStatus(FlatBufferBuilder builder, PurchaseResponseStatus status) { builder.AddShort(1, (short)status, 0); }
  public static Offset<PurchaseResponse> EndPurchaseResponse(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<PurchaseResponse>(o);
  }
};


/// <summary>
/// Key input routed to one overlay instance: instance id (int), event type (short), key code
/// (64-bit) and Ctrl state (bool), in slots 0 to 3.
/// </summary>
public sealed class KeyboardEvent : Table {
  public static KeyboardEvent GetRootAsKeyboardEvent(ByteBuffer _bb) { return GetRootAsKeyboardEvent(_bb, new KeyboardEvent()); }
  public static KeyboardEvent GetRootAsKeyboardEvent(ByteBuffer _bb, KeyboardEvent obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public KeyboardEvent __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// A missing id reads as 0, and AddInstanceId skips writing 0, so instance 0 and an unset id look
  /// the same on the wire.
  /// </summary>
  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  /// <summary>
  /// An absent type reads as KeyDown.
  /// </summary>
  public KeyEventType Type { get { int o = __offset(6); return o != 0 ? (KeyEventType)bb.GetShort(o + bb_pos) : KeyEventType.KeyDown; } }
  /// <summary>
  /// The key code is 64 bits wide and reads as 0 when absent.
  /// </summary>
  public long KeyCode { get { int o = __offset(8); return o != 0 ? bb.GetLong(o + bb_pos) : (long)0; } }
  /// <summary>
  /// Reads one byte; any nonzero byte counts as true.
  /// </summary>
  public bool CtrlDown { get { int o = __offset(10); return o != 0 ? 0!=bb.Get(o + bb_pos) : (bool)false; } }

  public static Offset<KeyboardEvent> CreateKeyboardEvent(FlatBufferBuilder builder,
      int instanceId = 0,
      KeyEventType type = KeyEventType.KeyDown,
      long keyCode = 0,
      bool ctrlDown = false) {
    builder.StartObject(4);
    // Fields go in largest first: the long key code, then the int id, the short type and the bool.
    // This keeps alignment padding small, while slot numbers, not this order, decide where readers
    // find each value.
    KeyboardEvent.AddKeyCode(builder, keyCode);
    KeyboardEvent.AddInstanceId(builder, instanceId);
    KeyboardEvent.AddType(builder, type);
    KeyboardEvent.AddCtrlDown(builder, ctrlDown);
    return KeyboardEvent.EndKeyboardEvent(builder);
  }

  /// <summary>
  /// Opens a four-slot table; End must follow the Add calls before any other object is started.
  /// </summary>
  public static void StartKeyboardEvent(FlatBufferBuilder builder) { builder.StartObject(4); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static void AddType(FlatBufferBuilder builder, KeyEventType type) { builder.AddShort(1, (short)type, 0); }
  public static void AddKeyCode(FlatBufferBuilder builder, long keyCode) { builder.AddLong(2, keyCode, 0); }
  /// <summary>
  /// With a default of false, a false Ctrl state writes nothing and only true takes space.
  /// </summary>
  public static void AddCtrlDown(FlatBufferBuilder builder, bool ctrlDown) { builder.AddBool(3, ctrlDown, false); }
  public static Offset<KeyboardEvent> EndKeyboardEvent(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<KeyboardEvent>(o);
  }
};


/// <summary>
/// Button input for one overlay instance: id, position, button, an up flag and a click count, in
/// slots 0 to 5.
/// </summary>
public sealed class MouseEvent : Table {
  public static MouseEvent GetRootAsMouseEvent(ByteBuffer _bb) { return GetRootAsMouseEvent(_bb, new MouseEvent()); }
  public static MouseEvent GetRootAsMouseEvent(ByteBuffer _bb, MouseEvent obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public MouseEvent __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int X { get { int o = __offset(6); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Y { get { int o = __offset(8); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  /// <summary>
  /// An absent button reads as MouseButton.None.
  /// </summary>
  public MouseButton Button { get { int o = __offset(10); return o != 0 ? (MouseButton)bb.GetShort(o + bb_pos) : MouseButton.None; } }
  /// <summary>
  /// Any nonzero byte reads true; absent reads false, the same as an explicit false, since the
  /// builder omits false.
  /// </summary>
  public bool MouseUp { get { int o = __offset(12); return o != 0 ? 0!=bb.Get(o + bb_pos) : (bool)false; } }
  /// <summary>
  /// Reads 0 both when unset and when written as 0.
  /// </summary>
  public int ClickCount { get { int o = __offset(14); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<MouseEvent> CreateMouseEvent(FlatBufferBuilder builder,
      int instanceId = 0,
      int x = 0,
      int y = 0,
      MouseButton button = MouseButton.None,
      bool mouseUp = false,
      int clickCount = 0) {
    builder.StartObject(6);
    // The four ints are added first, then the short button and the bool, so the larger values are
    // laid out before the smaller ones.
    MouseEvent.AddClickCount(builder, clickCount);
    MouseEvent.AddY(builder, y);
    MouseEvent.AddX(builder, x);
    MouseEvent.AddInstanceId(builder, instanceId);
    MouseEvent.AddButton(builder, button);
    MouseEvent.AddMouseUp(builder, mouseUp);
    return MouseEvent.EndMouseEvent(builder);
  }

  public static void StartMouseEvent(FlatBufferBuilder builder) { builder.StartObject(6); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static void AddX(FlatBufferBuilder builder, int x) { builder.AddInt(1, x, 0); }
  public static void AddY(FlatBufferBuilder builder, int y) { builder.AddInt(2, y, 0); }
  public static void AddButton(FlatBufferBuilder builder, MouseButton button) { builder.AddShort(3, (short)button, 0); }
  public static void AddMouseUp(FlatBufferBuilder builder, bool mouseUp) { builder.AddBool(4, mouseUp, false); }
  public static void AddClickCount(FlatBufferBuilder builder, int clickCount) { builder.AddInt(5, clickCount, 0); }
  public static Offset<MouseEvent> EndMouseEvent(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<MouseEvent>(o);
  }
};


/// <summary>
/// Pointer movement for one overlay instance: position and a flag for the left button, in slots 0
/// to 3.
/// </summary>
public sealed class MouseMoveEvent : Table {
  public static MouseMoveEvent GetRootAsMouseMoveEvent(ByteBuffer _bb) { return GetRootAsMouseMoveEvent(_bb, new MouseMoveEvent()); }
  public static MouseMoveEvent GetRootAsMouseMoveEvent(ByteBuffer _bb, MouseMoveEvent obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public MouseMoveEvent __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int X { get { int o = __offset(6); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Y { get { int o = __offset(8); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  /// <summary>
  /// One byte; nonzero means true, and absent reads false.
  /// </summary>
  public bool LeftMouseDown { get { int o = __offset(10); return o != 0 ? 0!=bb.Get(o + bb_pos) : (bool)false; } }

  public static Offset<MouseMoveEvent> CreateMouseMoveEvent(FlatBufferBuilder builder,
      int instanceId = 0,
      int x = 0,
      int y = 0,
      bool leftMouseDown = false) {
    builder.StartObject(4);
    // Ints first, from the last slot down, then the bool last to keep padding low.
    MouseMoveEvent.AddY(builder, y);
    MouseMoveEvent.AddX(builder, x);
    MouseMoveEvent.AddInstanceId(builder, instanceId);
    MouseMoveEvent.AddLeftMouseDown(builder, leftMouseDown);
    return MouseMoveEvent.EndMouseMoveEvent(builder);
  }

  public static void StartMouseMoveEvent(FlatBufferBuilder builder) { builder.StartObject(4); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static void AddX(FlatBufferBuilder builder, int x) { builder.AddInt(1, x, 0); }
  public static void AddY(FlatBufferBuilder builder, int y) { builder.AddInt(2, y, 0); }
  public static void AddLeftMouseDown(FlatBufferBuilder builder, bool leftMouseDown) { builder.AddBool(3, leftMouseDown, false); }
  public static Offset<MouseMoveEvent> EndMouseMoveEvent(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<MouseMoveEvent>(o);
  }
};


/// <summary>
/// Wheel input for one overlay instance: pointer position plus horizontal and vertical deltas, in
/// slots 0 to 4.
/// </summary>
public sealed class MouseWheelEvent : Table {
  public static MouseWheelEvent GetRootAsMouseWheelEvent(ByteBuffer _bb) { return GetRootAsMouseWheelEvent(_bb, new MouseWheelEvent()); }
  public static MouseWheelEvent GetRootAsMouseWheelEvent(ByteBuffer _bb, MouseWheelEvent obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public MouseWheelEvent __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int X { get { int o = __offset(6); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Y { get { int o = __offset(8); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  /// <summary>
  /// Deltas are signed ints. A zero delta is not stored and reads back as 0 through the default
  /// branch, so a message carrying only DeltaY has no DeltaX field in the buffer.
  /// </summary>
  public int DeltaX { get { int o = __offset(10); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int DeltaY { get { int o = __offset(12); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<MouseWheelEvent> CreateMouseWheelEvent(FlatBufferBuilder builder,
      int instanceId = 0,
      int x = 0,
      int y = 0,
      int deltaX = 0,
      int deltaY = 0) {
    builder.StartObject(5);
    // All five fields are ints, so adding them from the last slot down has no effect on padding.
    MouseWheelEvent.AddDeltaY(builder, deltaY);
    MouseWheelEvent.AddDeltaX(builder, deltaX);
    MouseWheelEvent.AddY(builder, y);
    MouseWheelEvent.AddX(builder, x);
    MouseWheelEvent.AddInstanceId(builder, instanceId);
    return MouseWheelEvent.EndMouseWheelEvent(builder);
  }

  public static void StartMouseWheelEvent(FlatBufferBuilder builder) { builder.StartObject(5); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static void AddX(FlatBufferBuilder builder, int x) { builder.AddInt(1, x, 0); }
  public static void AddY(FlatBufferBuilder builder, int y) { builder.AddInt(2, y, 0); }
  public static void AddDeltaX(FlatBufferBuilder builder, int deltaX) { builder.AddInt(3, deltaX, 0); }
  public static void AddDeltaY(FlatBufferBuilder builder, int deltaY) { builder.AddInt(4, deltaY, 0); }
  public static Offset<MouseWheelEvent> EndMouseWheelEvent(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<MouseWheelEvent>(o);
  }
};


/// <summary>
/// Window size with width and height only; unlike the overlay messages it carries no instance id.
/// </summary>
public sealed class SetWindowSize : Table {
  public static SetWindowSize GetRootAsSetWindowSize(ByteBuffer _bb) { return GetRootAsSetWindowSize(_bb, new SetWindowSize()); }
  public static SetWindowSize GetRootAsSetWindowSize(ByteBuffer _bb, SetWindowSize obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public SetWindowSize __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// An unset width or height reads as 0; nothing here rejects zero or negative sizes.
  /// </summary>
  public int Width { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Height { get { int o = __offset(6); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<SetWindowSize> CreateSetWindowSize(FlatBufferBuilder builder,
      int width = 0,
      int height = 0) {
    builder.StartObject(2);
    SetWindowSize.AddHeight(builder, height);
    SetWindowSize.AddWidth(builder, width);
    return SetWindowSize.EndSetWindowSize(builder);
  }

  public static void StartSetWindowSize(FlatBufferBuilder builder) { builder.StartObject(2); }
  public static void AddWidth(FlatBufferBuilder builder, int width) { builder.AddInt(0, width, 0); }
  public static void AddHeight(FlatBufferBuilder builder, int height) { builder.AddInt(1, height, 0); }
  public static Offset<SetWindowSize> EndSetWindowSize(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<SetWindowSize>(o);
  }
};


/// <summary>
/// Shows one overlay instance with a position, size and Z value, in slots 0 to 5.
/// </summary>
public sealed class ShowOverlay : Table {
  public static ShowOverlay GetRootAsShowOverlay(ByteBuffer _bb) { return GetRootAsShowOverlay(_bb, new ShowOverlay()); }
  public static ShowOverlay GetRootAsShowOverlay(ByteBuffer _bb, ShowOverlay obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public ShowOverlay __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int X { get { int o = __offset(6); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Y { get { int o = __offset(8); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Width { get { int o = __offset(10); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  public int Height { get { int o = __offset(12); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }
  /// <summary>
  /// Z sits in slot 5, at vtable offset 14 (4 + 2 × 5); unset reads as 0.
  /// </summary>
  public int Z { get { int o = __offset(14); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<ShowOverlay> CreateShowOverlay(FlatBufferBuilder builder,
      int instanceId = 0,
      int x = 0,
      int y = 0,
      int width = 0,
      int height = 0,
      int z = 0) {
    // All six fields are ints, so the order of the Add calls below only changes byte layout, never
    // the value read from each slot.
    builder.StartObject(6);
    ShowOverlay.AddZ(builder, z);
    ShowOverlay.AddHeight(builder, height);
    ShowOverlay.AddWidth(builder, width);
    ShowOverlay.AddY(builder, y);
    ShowOverlay.AddX(builder, x);
    ShowOverlay.AddInstanceId(builder, instanceId);
    return ShowOverlay.EndShowOverlay(builder);
  }

  public static void StartShowOverlay(FlatBufferBuilder builder) { builder.StartObject(6); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static void AddX(FlatBufferBuilder builder, int x) { builder.AddInt(1, x, 0); }
  public static void AddY(FlatBufferBuilder builder, int y) { builder.AddInt(2, y, 0); }
  public static void AddWidth(FlatBufferBuilder builder, int width) { builder.AddInt(3, width, 0); }
  public static void AddHeight(FlatBufferBuilder builder, int height) { builder.AddInt(4, height, 0); }
  public static void AddZ(FlatBufferBuilder builder, int z) { builder.AddInt(5, z, 0); }
  public static Offset<ShowOverlay> EndShowOverlay(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<ShowOverlay>(o);
  }
};


/// <summary>
/// Hides the overlay named by its instance id, which is the only field.
/// </summary>
public sealed class HideOverlay : Table {
  public static HideOverlay GetRootAsHideOverlay(ByteBuffer _bb) { return GetRootAsHideOverlay(_bb, new HideOverlay()); }
  public static HideOverlay GetRootAsHideOverlay(ByteBuffer _bb, HideOverlay obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public HideOverlay __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

  /// <summary>
  /// A HideOverlay with no id written reads as instance 0.
  /// </summary>
  public int InstanceId { get { int o = __offset(4); return o != 0 ? bb.GetInt(o + bb_pos) : (int)0; } }

  public static Offset<HideOverlay> CreateHideOverlay(FlatBufferBuilder builder,
      int instanceId = 0) {
    builder.StartObject(1);
    HideOverlay.AddInstanceId(builder, instanceId);
    return HideOverlay.EndHideOverlay(builder);
  }

  public static void StartHideOverlay(FlatBufferBuilder builder) { builder.StartObject(1); }
  public static void AddInstanceId(FlatBufferBuilder builder, int instanceId) { builder.AddInt(0, instanceId, 0); }
  public static Offset<HideOverlay> EndHideOverlay(FlatBufferBuilder builder) {
    int o = builder.EndObject();
    return new Offset<HideOverlay>(o);
  }
};

/// <summary>
/// Refresh message with no fields: StartObject(0) builds a table holding only its vtable, so there
/// is nothing to read back beyond its position.
/// </summary>
public sealed class UpdateOverlay : Table
{
    public static UpdateOverlay GetRootAsUpdateOverlay(ByteBuffer _bb) { return GetRootAsUpdateOverlay(_bb, new UpdateOverlay()); }
    public static UpdateOverlay GetRootAsUpdateOverlay(ByteBuffer _bb, UpdateOverlay obj) { return (obj.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public UpdateOverlay __init(int _i, ByteBuffer _bb) { bb_pos = _i; bb = _bb; return this; }

    /// <summary>
    /// Build this message by calling StartUpdateOverlay and then EndUpdateOverlay, with nothing in
    /// between.
    /// </summary>
    public static void StartUpdateOverlay(FlatBufferBuilder builder) { builder.StartObject(0); }
    public static Offset<UpdateOverlay> EndUpdateOverlay(FlatBufferBuilder builder)
    {
        int o = builder.EndObject();
        return new Offset<UpdateOverlay>(o);
    }
};
}
