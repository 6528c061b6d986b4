/*
 * Declares the chat, friend, group and voice call commands as shared static routed commands. Each
 * one is built once in the static constructor with a display text, a name and FriendCommands as
 * owner type. WPF matches routed commands by instance, so anything that raises or handles one of
 * them must use these same static fields.
 */
using System.Windows;
using System.Windows.Input;

namespace Dratavo.Radium.Windows.Helpers
{
    /// <summary>
    /// Friend related WPF Commands.
    /// </summary>
    public class FriendCommands
    {
        /// <summary>
        /// Each readonly field is set exactly once, in the static constructor below, which the
        /// runtime runs before the first access to any static member of this class.
        /// </summary>
        public static readonly RoutedUICommand SelectConversation;

        public static readonly RoutedUICommand Chat;

        public static readonly RoutedUICommand SendVoiceInvite;

        public static readonly RoutedUICommand ChangeStatus;

        public static readonly RoutedUICommand ToggleFavorite;

        public static readonly RoutedUICommand Unfavorite;

        public static readonly RoutedUICommand Remove;

        public static readonly RoutedUICommand StartRename;

        public static readonly RoutedUICommand Rename;

        public static readonly RoutedUICommand CancelRename;

        public static readonly RoutedUICommand ConfirmRequest;

        public static readonly RoutedUICommand DeclineRequest;

        public static readonly RoutedUICommand ConfirmFriendSuggestion;

        public static readonly RoutedUICommand DeclineFriendSuggestion;

        public static readonly RoutedUICommand OpenFriendSuggestions;

        public static readonly RoutedUICommand OpenGameIdentities;

        public static readonly RoutedUICommand DeclineRecent;

        public static readonly RoutedUICommand VoiceInviteAccept;

        public static readonly RoutedUICommand VoiceInviteDecline;

        public static readonly RoutedUICommand AddFriend;

        public static readonly RoutedUICommand CloseToastNotification;

        public static readonly RoutedUICommand ViewProfile;

        public static readonly RoutedUICommand ViewFriendSuggestions;

        /// <summary>
        /// These fields are typed ICommand but hold RoutedUICommand instances, so they route like
        /// the others; code that needs Text, Name or OwnerType must cast them to RoutedUICommand
        /// first.
        /// </summary>
        public static readonly ICommand AvatarSelect;

        public static readonly ICommand AvatarBrowse;

        public static readonly ICommand GroupAvatarBrowse;

        public static readonly ICommand CloseModal;

        public static readonly ICommand MuteUser;

        public static readonly ICommand MuteCall;

        public static readonly ICommand MuteMic;

        public static readonly ICommand CharacterSearch;

        public static readonly ICommand ChangeNickname;

        public static readonly ICommand ResetDevice;

        public static readonly ICommand HangUp;

        public static readonly ICommand AddToCall;

        public static readonly ICommand MarkConversationRead;

        public static readonly ICommand CopySelection;

        public static readonly ICommand CopyMessage;

        public static readonly ICommand ToggleMuteConversation;

        public static readonly ICommand ToggleInviteMessage;

        /// <summary>
        /// From here the fields are typed RoutedUICommand again, so their Text and Name can be read
        /// without a cast.
        /// </summary>
        public static readonly RoutedUICommand LeaveGroup;

        public static readonly RoutedUICommand RemoveGroupMember;

        public static readonly RoutedUICommand Call;

        public static readonly RoutedUICommand JoinCall;

        public static readonly RoutedUICommand ShowCreateGroup;

        /// <summary>
        /// Initializes new instances of the <see cref="FriendCommands"/> type.
        /// </summary>
        static FriendCommands()
        {
            // The first argument becomes Text, the label a menu item or button can take from the
            // command; the second is Name and the third OwnerType.
            AvatarSelect = new RoutedUICommand("Select Avatar", "AvatarSelect", typeof(FriendCommands));
            AvatarBrowse = new RoutedUICommand("Browse Avatars", "AvatarBrowse", typeof(FriendCommands));
            GroupAvatarBrowse = new RoutedUICommand("Browse Group Avatars", "GroupAvatarBrowse", typeof(FriendCommands));

            CloseModal = new RoutedUICommand("Close Modal", "CloseModal", typeof(FriendCommands));

            MuteUser = new RoutedUICommand("Mute User", "MuteUser", typeof(FriendCommands));
            MuteCall = new RoutedUICommand("Mute Call", "MuteCall", typeof(FriendCommands));
            MuteMic = new RoutedUICommand("Mute Mic", "MuteMic", typeof(FriendCommands));

            CharacterSearch = new RoutedUICommand("Character Search", "CharacterSearch", typeof(FriendCommands));
            ChangeNickname = new RoutedUICommand("Change Nickname", "ChangeNickname", typeof(FriendCommands));

            ResetDevice = new RoutedUICommand("Reset Device", "ResetDevice", typeof(FriendCommands));
            HangUp = new RoutedUICommand("Hang Up", "HangUp", typeof(FriendCommands));
            AddToCall = new RoutedUICommand("Add to Call", "AddToCall", typeof(FriendCommands));

            MarkConversationRead = new RoutedUICommand("Mark Conversation Read", "MarkConversationRead", typeof(FriendCommands));

            // Unlike the spaced, title-case texts above, these texts repeat the Name with no
            // spaces, so a control that shows the command's Text shows it exactly as written here.
            CopySelection = new RoutedUICommand("CopySelection", "CopySelection", typeof(FriendCommands));
            CopyMessage = new RoutedUICommand("CopyMessage", "CopyMessage", typeof(FriendCommands));

            ToggleMuteConversation = new RoutedUICommand("ToggleMuteConversation", "ToggleMuteConversation", typeof(FriendCommands));
            ToggleInviteMessage = new RoutedUICommand("ToggleInviteMessage", "ToggleInviteMessage", typeof(FriendCommands));

            SelectConversation = new RoutedUICommand("SelectConversation", "SelectConversation", typeof(FriendCommands));
            ChangeStatus = new RoutedUICommand("ChangeStatus", "ChangeStatus", typeof(FriendCommands));
            // Starting, committing and cancelling a rename are three separate commands, so each
            // step can be bound to its own control and handler.
            StartRename = new RoutedUICommand("Start Rename", "StartRename", typeof(FriendCommands));
            Rename = new RoutedUICommand("Rename", "Rename", typeof(FriendCommands));
            CancelRename = new RoutedUICommand("Cancel Rename", "CancelRename", typeof(FriendCommands));
            // Name is "Favorite" and Text is "Add to Favorites", both different from the field
            // name ToggleFavorite, so anything matching commands by Name must look for "Favorite".
            ToggleFavorite = new RoutedUICommand("Add to Favorites", "Favorite", typeof(FriendCommands));
            Unfavorite = new RoutedUICommand("Remove from Favorites", "Unfavorite", typeof(FriendCommands));
            SendVoiceInvite = new RoutedUICommand("SendVoiceInvite", "SendVoiceInvite", typeof(FriendCommands));
            Chat = new RoutedUICommand("Chat", "Chat", typeof(FriendCommands));

            // Friend Actions
            Remove = new RoutedUICommand("Remove Friend", "Remove", typeof(FriendCommands));

            // Request Actions
            ConfirmRequest = new RoutedUICommand("ConfirmRequest", "ConfirmRequest", typeof(FriendCommands));
            // Confirm and decline are separate commands rather than one command with a flag, so a
            // handler knows the choice from which command fired.
            DeclineRequest = new RoutedUICommand("DeclineRequest", "DeclineRequest", typeof(FriendCommands));

            // Friend Suggestions
            ConfirmFriendSuggestion = new RoutedUICommand("ConfirmFriendSuggestion", "ConfirmFriendSuggestion", typeof(FriendCommands));
            DeclineFriendSuggestion = new RoutedUICommand("DeclineFriendSuggestion", "DeclineFriendSuggestion", typeof(FriendCommands));
            OpenFriendSuggestions = new RoutedUICommand("OpenFriendSuggestions", "OpenFriendSuggestions", typeof(FriendCommands));


            OpenGameIdentities = new RoutedUICommand("OpenGameIdentities", "OpenGameIdentities", typeof(FriendCommands));

            // Recent.
            DeclineRecent = new RoutedUICommand("DeclineRecent", "DeclineRecent", typeof(FriendCommands));

            // Voice
            VoiceInviteAccept = new RoutedUICommand("VoiceInviteAccept", "VoiceInviteAccept", typeof(FriendCommands));
            VoiceInviteDecline = new RoutedUICommand("VoiceInviteDecline", "VoiceInviteDecline", typeof(FriendCommands));

            // General Friends
            AddFriend = new RoutedUICommand("AddFriend", "AddFriend", typeof(FriendCommands));
            ViewProfile = new RoutedUICommand("ViewProfile", "ViewProfile", typeof(FriendCommands));
            // CloseToastNotification is declared with the friend commands, so toast elements raise
            // it through the same routing as the rest of this class.
            CloseToastNotification = new RoutedUICommand("CloseToastNotification", "CloseToastNotification", typeof(FriendCommands));
            ViewFriendSuggestions = new RoutedUICommand("ViewFriendSuggestions", "ViewFriendSuggestions", typeof(FriendCommands));

            // Group Voice
            RemoveGroupMember = new RoutedUICommand("RemoveGroupMember", "RemoveGroupMember", typeof(FriendCommands));
            LeaveGroup = new RoutedUICommand("LeaveGroup", "LeaveGroup", typeof(FriendCommands));

            //Call Actions
            Call = new RoutedUICommand("Call", "Call", typeof(FriendCommands));
            // The field is ShowCreateGroup but its Name and Text are both "CreateGroup", so a
            // lookup by Name sees "CreateGroup".
            ShowCreateGroup = new RoutedUICommand("CreateGroup", "CreateGroup", typeof(FriendCommands));
            // The order of assignments here does not matter to other classes, because the runtime
            // finishes this static constructor before their first access to any of these fields.
            JoinCall = new RoutedUICommand("JoinCall", "JoinCall", typeof(FriendCommands));
        }
    }
}
