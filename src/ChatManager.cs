/*
 * Stores chat records in the IADB database, and each method opens its own context from
 * Constants.ConnString, so no state is kept between calls. A chat is created with a new Guid,
 * checked for access by that Guid, soft-deleted, and given logged prompt and answer rows by its
 * integer id.
 */
using System;
using System.Linq;
using AssistantDLL7.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Nodes;
using System.Security.Policy;

namespace AssistantDLL7;

public class ChatManager
{
    public ChatManager()
    {
    }

    /// <summary>
    /// This is a soft delete: the row stays but Deleted is set, which makes UserCanChat refuse the
    /// chat afterwards, and an unknown Guid is ignored.
    /// </summary>
    public void DestroyChat(Guid chatID)
    {
        using (var db = new IADBContext(Constants.ConnString))
        {
            var chatObj = db.Chats.FirstOrDefault(q => q.UID == chatID);
            if (chatObj == null)
                return;
            chatObj.Deleted = true;
            db.SaveChanges();
        }
    }

    // Check to see if the user can use the chat.
    public bool UserCanChat(Guid chatID, int userID)
    {
        // Essentially, this is a dummy chat that doesn't actually exist.  Allow the user to use it.
        if (chatID == Constants.NoChat)
            return true;
        using (var db = new IADBContext(Constants.ConnString))
        {
            var chatObj = db.Chats.FirstOrDefault(q => q.UID == chatID);
            if (chatObj == null || chatObj.Deleted)
                return false;
            // A userID of zero or less skips the owner check, so any existing chat that is not
            // deleted passes.
            if (userID > 0 && chatObj.userID != userID) 
                return false;
            return true;
        }
    }

    // Returns int = ChatID, Guid = ChatUID
    public Tuple<int, Guid> CreateChat(int userID, int modelID)
    {
        // Hard Code check for model
        if (modelID == 0)
            return null;

        using (IADBContext db = new(Constants.ConnString))
        {
            // The title is the local creation time in dd/MM/yyyy HH:mm form; callers get null
            // instead of a tuple when modelID is 0, before the database is touched.
            Chat chatNew = new() { UID = Guid.NewGuid(), Title = $"{DateTime.Now:dd/MM/yyyy HH:mm}", dtCreated = DateTime.Now, userID = userID, Deleted = false, engineID = modelID };
            db.Chats.Add(chatNew);
            db.SaveChanges();
            return Tuple.Create(chatNew.chatID, chatNew.UID);
        }
    }

    // returns a boolean, success
    public bool AddChatRetroMessage(int chatID, string prompt, string response, string promptAid = null)
    {
        using (IADBContext db = new(Constants.ConnString))
        {
            var chatRow = db.Chats.FirstOrDefault(q => q.chatID == chatID);
            if (chatRow == null)
                return false;
            int userID = chatRow.userID;

            // Both prompt and response must be non-null because their lengths are read, and the
            // row is marked Automatic and takes its user from the chat, not from the caller.
            var lineQuery = new Query() { QuerySuccess = true, QueryLength = prompt.Length, dtCreated = DateTime.Now, userID = userID, Text = prompt, Automatic = true, chatID = chatID, Answer = response, AnswerLength = response.Length };
            if (!String.IsNullOrEmpty(promptAid))
                lineQuery.PromptAid = promptAid;
            db.Queries.Add(lineQuery);
            db.SaveChanges();
            return true;
        }
    }
}
