using PrilaRio.DNAFusion;
using Jalvaro.Integration;
using System.Collections.Generic;
using System.Linq;

namespace JalvaroService
{
    partial class JalvaroIntegrationService
    {
        /// <summary>
        /// Hands each card to ProcessCard, which decides per interface whether it is sent or
        /// deleted. The result is true when any card was queued.
        /// </summary>
        private bool ProcessCards(List<int> cardIds)
        {
            var result = false;
            foreach (var cardId in cardIds)
            {
                result |= ProcessCard(cardId);
            }
            return result;
        }

        /// <summary>
        /// The user's name or department changed, so each of the user's cards is sent again.
        /// </summary>
        private bool ProcessUser(int userId)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received ProcessUser for User ID {userId}");
            using (var db = Dna.DNAFusionDB())
            {
                return ProcessCards(db.Jalvaro_Cards.Where(c => c.UserId == userId).Select(c => c.KeyCardId).Distinct().ToList());
            }
        }

        /// <summary>
        /// The master group's name travels with each person, so its cards are sent again.
        /// </summary>
        private bool ProcessRenameMasterGroup(int groupId)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received ProcessRenameMasterGroup for Group ID {groupId}");
            using (var db = Dna.DNAFusionDB())
            {
                return ProcessCards(db.Jalvaro_Cards_Profiles.Where(cp => cp.MasterGroup == groupId).Select(cp => cp.KeyCardId).Distinct().ToList());
            }
        }

        /// <summary>
        /// The profile name is the access group's name, so the cards that hold the group are sent
        /// again.
        /// </summary>
        private bool ProcessRenameProfile(int groupId)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received ProcessRenameProfile for Group ID {groupId}");
            using (var db = Dna.DNAFusionDB())
            {
                return ProcessCards(db.PersonnelGroupAccessLevels.Where(pga => pga.GroupID == groupId).Select(pga => pga.KeyCardID).Distinct().ToList());
            }
        }

        /// <summary>
        /// The profile rows lose the master group (0), so ProcessCard turns their cards into
        /// deletes.
        /// </summary>
        private bool ProcessRemoveMasterGroup(int groupId)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received ProcessRemoveMasterGroup for Group ID {groupId}");
            List<int> cardIds;
            using (var db = Dna.DNAFusionDB())
            {
                cardIds = db.Jalvaro_Cards_Profiles.Where(cp => cp.MasterGroup == groupId).Select(cp => cp.KeyCardId).Distinct().ToList();
                db.Database.ExecuteSqlCommand("UPDATE [Jalvaro.Cards.Profiles] SET [MasterGroup] = 0 WHERE [MasterGroup] = @p0", groupId);
            }
            return ProcessCards(cardIds);
        }

        /// <summary>
        /// Every card that has a profile row is sent again.
        /// </summary>
        private bool HandleSyncDatabase()
        {
            SmartInspectLogging.SiLogger.LogMessage("Received SyncDatabase");
            using (var db = Dna.DNAFusionDB())
            {
                return ProcessCards(db.Jalvaro_Cards_Profiles.Select(cp => cp.KeyCardId).Distinct().ToList());
            }
        }

        /// <summary>
        /// Picks up a changed endpoint or timing for one interface; a changed endpoint reconnects.
        /// </summary>
        private bool ProcessReloadSettings(int interfaceId)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received ReloadSettings for Interface {interfaceId}");
            if (!_integrations.TryGetValue(interfaceId, out var integration))
                return false;
            integration.Manager.LoadSettings(interfaceId);
            return true;
        }

        /// <summary>
        /// The elevator system's answer to a sent person. An acknowledged insert or change marks
        /// the card's profile row for that interface as sent (Status 1, the master group recorded),
        /// an acknowledged delete as removed (Status 2).
        /// </summary>
        private void ImportStatusEventHandler(object sender, SchImportStatusArgs e)
        {
            if (!Util.ExtractKeysFromUserNumber(e.UniqueKey, out var userId, out var keyCardId))
                return;
            switch ((SchFunctionTypes)e.CommandNo)
            {
                case SchFunctionTypes.ChangeInsertPersonAck:
                case SchFunctionTypes.DeletePersonAck:
                    SmartInspectLogging.SiLogger.LogMessage($"{e.InterfaceId}:Acknowledged ({(SchFunctionTypes)e.CommandNo}) for User {userId} Card {keyCardId}");
                    var sql = e.CommandNo == (int)SchFunctionTypes.ChangeInsertPersonAck
                        ? "UPDATE [Jalvaro.Cards.Profiles] SET [Status] = 1, [LastMasterGroup] = [MasterGroup] WHERE [KeycardId] = @p0 AND [InterfaceId] = @p1"
                        : "UPDATE [Jalvaro.Cards.Profiles] SET [Status] = 2 WHERE [KeycardId] = @p0 AND [InterfaceId] = @p1";
                    using (var db = Dna.DNAFusionDB())
                    {
                        db.Database.ExecuteSqlCommand(sql, (int)keyCardId, e.InterfaceId);
                    }
                    break;

                case SchFunctionTypes.ChangeInsertPersonNack:
                case SchFunctionTypes.DeletePersonNack:
                    SmartInspectLogging.SiLogger.LogError($"{e.InterfaceId}:Not acknowledged ({(SchFunctionTypes)e.CommandNo}) for User {userId} Card {keyCardId}: {e.ErrCode} {e.ErrMessage}");
                    break;
            }
        }
    }
}
