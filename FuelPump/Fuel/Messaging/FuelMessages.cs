/*
 * Defines the short- and byte-backed enums shared with the game. Message tags each message kind,
 * and the status enums report how each request ended. Both sides must agree on these numbers, so
 * existing values keep their positions. Warning 1591 is disabled because these public members
 * carry no XML docs.
 */
#pragma warning disable 1591

namespace Fuel.Messaging
{
    public enum KeyEventType : short
    {
        KeyDown = 0,
        KeyUp   = 1, 
        Char    = 2
    }
    public enum FuelResponseType : short
    {
        Success        = 0,
        Failed         = 1,
        NotLoggedIn    = 2,
		/// <summary>
		/// TooManySkus is 100, leaving values 3 to 99 unused between it and NotLoggedIn.
		/// </summary>
		TooManySkus    = 100,     
    }
    public enum FulfillmentResult : short
    {
        Fulfilled   = 0,
        Unavailable = 1
    }
    /// <summary>
    /// The status enums share 0 to 3 only partly, and from 4 up they diverge. For example, 4 means
    /// InvalidArgument here but TimedOut for purchase updates, and 2 means AccessDenied for
    /// sessions, so a status number means nothing without its enum.
    /// </summary>
    public enum GetProductDataResponseStatus : short
    {
        Success = 0,
        Failed = 1,
        CredentialsRequired = 2,
        InvalidCredentials = 3,
        InvalidArgument = 4,
    }
    public enum GetPurchaseUpdatesResponseStatus : short
    {
        Success = 0,
        Failed = 1,
        CredentialsRequired = 2,
        InvalidCredentials = 3,
        TimedOut = 4,
    }
    public enum GetSessionResponseStatus : short
    {
        Success = 0,
        Failed = 1,
        AccessDenied = 2,
    }
    /// <summary>
    /// NONE is 0, the value an unset Message tag holds by default.
    /// </summary>
    public enum Message : byte
    {
        NONE                           = 0,
        FatalError                     = 1,
        InitializeRequest              = 2,
        InitializeResponse             = 3,
        ShutdownRequest                = 4,
        GetProductDataRequest          = 5,
        GetProductDataResponse         = 6,
        PurchaseRequest                = 7,
        PurchaseResponse               = 8,
        KeyboardEvent                  = 9,
        MouseEvent                     = 10,
        MouseMoveEvent                 = 11,
        MouseWheelEvent                = 12,
        SetWindowSize                  = 13,
        ShowOverlay                    = 14,
        HideOverlay                    = 15,
        UpdateOverlay                  = 16,
        NotifyFulfillmentRequest       = 17,
        NotifyFulfillmentResponse      = 18,
        UpdateCursor                   = 19,
        GetPurchaseUpdatesRequest      = 20,
	    GetPurchaseUpdatesResponse     = 21,
	    CloseOverlayEvent              = 22,
        /// <summary>
        /// 23 keeps a DEPRECATED name and the dispatcher registers no handler for it; reusing 23
        /// for another kind would make the two sides disagree.
        /// </summary>
        DEPRECATED_RefreshOverlayEvent = 23,
        OverlayFailureEvent            = 24,
        GetSessionRequest              = 25,
        GetSessionResponse             = 26,
    }
    public enum MouseButton : short
    {
        None   = 0,
        Left   = 1,
        Middle = 2,
        Right  = 3,
    }
    public enum NotifyFulfillmentResponseStatus : short
    {
        Success              = 0,
        Failed               = 1,
        CredentialsRequired  = 2,
        InvalidCredentials   = 3,
        InvalidArgument      = 4,
        NonRetryableError    = 5,
    }
    public enum ProductType : short
    {
        Consumable = 0,
        Entitlement = 1,
        Subscription = 2,
        /// <summary>
        /// Unknown is 1000 rather than 3, so a new kind can take 3 without a clash.
        /// </summary>
        Unknown = 1000,
    }
    public enum PurchaseResponseStatus : short
    {
        Success             = 0,
        Failed              = 1,
        CredentialsRequired = 2,
        InvalidCredentials  = 3,
        Cancelled           = 4,
        InvalidArgument     = 5,
        Processing          = 6,
    }
}

#pragma warning restore 1591
