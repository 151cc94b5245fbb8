/*
 * Chat export contract: it is given a user and per-user message lists, can create backups, and
 * returns an export string for a play-through identifier.
 */
using System.Collections.Generic;

namespace Echo.AI
{
    public interface IChatExporter
    {
        bool HasBackupData { get; }
        void Initialize(UserInOrganization user, Dictionary<ChatUser, List<ChatMessage>> messages);
        void DeInitialize();
        void CreateBackup();
        string Export(string playThroughIdentifier);
    }
}
