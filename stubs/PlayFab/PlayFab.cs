// Stand-in for PlayFab (PlayFabClientAPI, PlayFabError, PlayFab.ClientModels): account look-ups answered from the accounts this stand-in holds, delivered on the next frame.
using System;
using System.Collections.Generic;
using PlayFab.ClientModels;
using UnityEngine;

namespace PlayFab
{
    public enum PlayFabErrorCode { Unknown, Success, AccountNotFound, NotAuthorized }

    public class PlayFabError
    {
        public int HttpCode;
        public PlayFabErrorCode Error;
        public string ErrorMessage;
    }

    // Stand-in only: the title's accounts and its client-access settings. The game scene adds one account per player.
    public static class PlayFabServer
    {
        public static readonly Dictionary<string, UserAccountInfo> Accounts = new Dictionary<string, UserAccountInfo>();
        // Title settings: may a client read other players' account info / profile creation dates.
        public static bool AllowAccountInfo = true;
        public static bool AllowProfileCreated = true;

        static readonly List<Action> pending = new List<Action>();

        static PlayFabServer()
        {
            Driver.OnReset += () => { Accounts.Clear(); pending.Clear(); AllowAccountInfo = AllowProfileCreated = true; };
            Driver.PreFrame += Deliver;
        }

        public static UserAccountInfo AddAccount(string playFabId, DateTime created) =>
            Accounts[playFabId] = new UserAccountInfo { PlayFabId = playFabId, Created = created };

        internal static void Later(Action a) => pending.Add(a);

        static void Deliver()
        {
            var now = pending.ToArray();
            pending.Clear();
            foreach (var a in now) a();
        }

        internal static PlayFabError Error(int http, PlayFabErrorCode code, string message) =>
            new PlayFabError { HttpCode = http, Error = code, ErrorMessage = message };
    }

    public static class PlayFabClientAPI
    {
        public static void GetAccountInfo(GetAccountInfoRequest request, Action<GetAccountInfoResult> resultCallback, Action<PlayFabError> errorCallback,
            object customData = null, Dictionary<string, string> extraHeaders = null)
        {
            // This stub needs no login and sends no request. The real client needs a logged-in
            // session, and with no PlayFabId it returns the caller's own account; here a missing
            // id always ends in AccountNotFound.
            PlayFabServer.Accounts.TryGetValue(request.PlayFabId ?? "", out var acc);
            bool allowed = PlayFabServer.AllowAccountInfo;
            // Replies arrive on the next frame's PreFrame rather than after a real network round
            // trip.
            PlayFabServer.Later(() =>
            {
                if (acc == null) errorCallback?.Invoke(PlayFabServer.Error(400, PlayFabErrorCode.AccountNotFound, "User not found"));
                else if (!allowed) errorCallback?.Invoke(PlayFabServer.Error(403, PlayFabErrorCode.NotAuthorized, "This API method does not allow anonymous callers."));
                else resultCallback?.Invoke(new GetAccountInfoResult { AccountInfo = acc });
            });
        }

        public static void GetPlayerProfile(GetPlayerProfileRequest request, Action<GetPlayerProfileResult> resultCallback, Action<PlayFabError> errorCallback,
            object customData = null, Dictionary<string, string> extraHeaders = null)
        {
            PlayFabServer.Accounts.TryGetValue(request.PlayFabId ?? "", out var acc);
            var c = request.ProfileConstraints;
            if (c != null && c.ShowCreated && !PlayFabServer.AllowProfileCreated)
            {
                PlayFabServer.Later(() => errorCallback?.Invoke(PlayFabServer.Error(400, PlayFabErrorCode.NotAuthorized, "Not authorized to view the Created field")));
                return;
            }
            PlayFabServer.Later(() =>
            {
                if (acc == null) { errorCallback?.Invoke(PlayFabServer.Error(400, PlayFabErrorCode.AccountNotFound, "User not found")); return; }
                resultCallback?.Invoke(new GetPlayerProfileResult
                {
                    PlayerProfile = new PlayerProfileModel
                    {
                        PlayerId = acc.PlayFabId,
                        Created = c != null && c.ShowCreated ? acc.Created : (DateTime?)null,
                    }
                });
            });
        }
    }
}

namespace PlayFab.ClientModels
{
    public class UserAccountInfo { public string PlayFabId; public DateTime Created; }

    public class GetAccountInfoRequest { public string PlayFabId; }
    public class GetAccountInfoResult { public UserAccountInfo AccountInfo; }

    public class PlayerProfileViewConstraints { public bool ShowCreated; }
    public class GetPlayerProfileRequest { public string PlayFabId; public PlayerProfileViewConstraints ProfileConstraints; }
    public class PlayerProfileModel { public string PlayerId; public DateTime? Created; }
    public class GetPlayerProfileResult { public PlayerProfileModel PlayerProfile; }
}
