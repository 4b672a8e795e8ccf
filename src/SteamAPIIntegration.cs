using Steamworks;
using System;
using System.Linq;

namespace Modpacks;

static class SteamAPIIntegration
{
    public struct WorkshopCollectionData
    {
        public string Title;
        public ulong[] ModWorkshopIds;
    }

    /// <summary>
    /// Held in a static field so the pending Steam call result is not collected before it fires.
    /// Set replaces any earlier pending query.
    /// </summary>
    static CallResult<SteamUGCQueryCompleted_t> CollectionQueryCallback = new(OnQueryResult);

    public static WorkshopCollectionData? Data;
    public static event EventHandler OnWorkshopCollectionDataReceived;

    public static bool TryGetIdFromClipboard(out uint id)
    {
        id = 0;

        try
        {
            var text = Menu.Remix.UniClipboard.GetText();
            // Only what follows the first "id=" is parsed. Extra parameters after it make TryParse
            // fail. A missing marker gives false, and null text raises an exception, which the
            // catch turns into false.
            int index = text.IndexOf("id=");
            if (index < 0)
                return false;
            var substr = text.Substring(index + 3);
            if (uint.TryParse(substr, out id))
            {
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    public static void GetModWorkshopIdsInCollection(uint collectionId)
    {
        if (CollectionQueryCallback == null) return;

        // One details request is made for the collection itself, with children requested, so the
        // result holds the member file ids.
        var query = SteamUGC.CreateQueryUGCDetailsRequest(new[] { new PublishedFileId_t(collectionId) }, 1);
        SteamUGC.SetReturnChildren(query, true);
        SteamUGC.SetReturnAdditionalPreviews(query, true);
        var result = SteamUGC.SendQueryUGCRequest(query);
        // The result is matched through the returned call handle; the query handle is released
        // once its results are read.
        CollectionQueryCallback.Set(result);
    }

    static void OnQueryResult(SteamUGCQueryCompleted_t result, bool IOfailure)
    {
        // A failed query is released and dropped, so the dialog times out. Index 0 is the only
        // item queried.
        if (IOfailure || result.m_eResult != EResult.k_EResultOK)
        {
            SteamUGC.ReleaseQueryUGCRequest(result.m_handle);
            return;
        }
        SteamUGC.GetQueryUGCResult(result.m_handle, 0, out SteamUGCDetails_t Details);
        Plugin.Logger?.LogDebug($"Type        {Details.m_eFileType}");
        Plugin.Logger?.LogDebug($"Title       {Details.m_rgchTitle}");
        Plugin.Logger?.LogDebug($"Description {Details.m_rgchDescription}");
        Plugin.Logger?.LogDebug($"NumChildren {Details.m_unNumChildren}");

        PublishedFileId_t[] ids = new PublishedFileId_t[Details.m_unNumChildren];
        // The array is sized from NumChildren so it receives every child id.
        SteamUGC.GetQueryUGCChildren(result.m_handle, 0, ids, Details.m_unNumChildren);
        SteamUGC.ReleaseQueryUGCRequest(result.m_handle);

        Data = new WorkshopCollectionData()
        {
            Title = Details.m_rgchTitle,
            ModWorkshopIds = ids.Select(x => x.m_PublishedFileId).ToArray()
        };

        // Data is assigned before the event is raised, so handlers can read it. The sender is
        // null.
        OnWorkshopCollectionDataReceived?.Invoke(null, EventArgs.Empty);

        for (uint i = 0; i < ids.Length; i++)
        {
            Plugin.Logger?.LogDebug(ids[i].m_PublishedFileId);
        }
    }
}
