/*
 * Runs lobby voting for the arena mode on the server. While the arena difficulty is chosen in the
 * pre-game lobby, it rebuilds the list of eligible maps and tallies map and mode votes from
 * present users. It then sends each present user a snapshot of those tallies and the current
 * leaders. Votes reach Vote directly through Submit on the host, or through ReceiveVote from
 * clients. Remote users get snapshots as LobbyId messages, read by ReceiveView, while local users'
 * views go straight into Views.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Hologram;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP;

internal sealed class ArenaLobby : MonoBehaviour
{
    internal static ArenaLobby Instance;
    /// <summary>
    /// Keyed by the user's network id value. On the server it is filled for local users, and on
    /// clients from received snapshots.
    /// </summary>
    internal static readonly Dictionary<uint, LobbyView> Views = new();
    internal const short VoteId = 28674,LobbyId = 28675;
    /// <summary>
    /// votes maps a user to a scene index and modeVotes maps a user to a mode from 0 to 2. Vote
    /// enforces both ranges.
    /// </summary>
    private readonly Dictionary<NetworkUserId,int> votes=new(),modeVotes=new();
    private readonly Dictionary<NetworkUserId,float> lastVotes=new(); private readonly List<int> eligible=new(); private MapView[] mapDefinitions=new MapView[0]; private ArenaMode? lockedMode; private float nextUpdate; private bool previouslySelected;private SceneDef lockedMap;
    /// <summary>
    /// Together with the three fields below, this is the cache key that lets RefreshMaps skip
    /// rebuilding when nothing has changed.
    /// </summary>
    private bool mapCacheValid;
    private string cachedBlacklist;
    private int cachedSceneCount;
    private RuleBook cachedBook;
    internal static bool Selected=>Plugin.ArenaDifficulty!=DifficultyIndex.Invalid&&PreGameController.instance&&PreGameController.instance.readOnlyRuleBook.FindDifficulty()==Plugin.ArenaDifficulty;
    private void Awake(){Instance=this;RoR2.Language.onCurrentLanguageChanged+=InvalidateMaps;}private void OnDestroy(){RoR2.Language.onCurrentLanguageChanged-=InvalidateMaps;Instance=null;Views.Clear();}private void InvalidateMaps(){mapCacheValid=false;}
    internal void ResetAfterRun(){votes.Clear();modeVotes.Clear();lockedMode=null;lastVotes.Clear();eligible.Clear();lockedMap=null;Views.Clear();mapCacheValid=false;mapDefinitions=new MapView[0];ArenaHostSettings.Clear();}
    private void Update(){
        // Runs only on the server, at most once every 0.4 seconds of unscaled time.
        if(!NetworkServer.active||Time.unscaledTime<nextUpdate)return;
        nextUpdate=Time.unscaledTime+0.4f;
        // Entering or leaving arena selection clears all vote state, so earlier votes never carry
        // over. Views are only sent while character switching is still allowed.
        if(Selected){if(!previouslySelected)ResetAfterRun();previouslySelected=true;
            if(PreGameController.instance.IsCharacterSwitchingCurrentlyAllowed()){RefreshMaps();SendViews();}
        }else { if(PreGameController.instance){if(previouslySelected)ResetAfterRun();previouslySelected=false;}}
    }
    internal void RefreshMaps(){
        RuleBook book=PreGameController.instance?PreGameController.instance.readOnlyRuleBook:Run.instance?Run.instance.ruleBook:null;
        string blacklist=Plugin.Settings.MapBlacklist.Value;
        // mapCacheValid becomes true only after a non-null book has been copied into cachedBook,
        // so cachedBook always exists when Equals is reached.
        if(mapCacheValid&&cachedBlacklist==blacklist&&cachedSceneCount==SceneCatalog.sceneDefCount&&book!=null&&cachedBook.Equals(book))return;
        eligible.Clear();
        // The blacklist is comma-separated and case-insensitive. For example, "Foo, bar" blocks
        // any scene whose internal name, base name or display name is foo or bar.
        HashSet<string> blocked=new(blacklist.Split(',').Select(x=>x.Trim()),StringComparer.OrdinalIgnoreCase);
        // A scene that needs an expansion is kept only when that expansion's enabled choice is
        // active. Without a rule book, every such scene is dropped.
        for(int i=0;i<SceneCatalog.sceneDefCount;i++){var def=SceneCatalog.GetSceneDef((SceneIndex)i); if(!ArenaStages.Playable(def)||blocked.Contains(def.cachedName)||blocked.Contains(def.baseSceneName)||blocked.Contains(Language.GetString(def.nameToken)))continue; if(def.requiredExpansion&&(book==null||def.requiredExpansion.enabledChoice==null||!book.IsChoiceActive(def.requiredExpansion.enabledChoice)))continue; eligible.Add(i);}
        // Removes votes for maps that are no longer eligible. The keys are copied first because
        // entries are removed during the loop.
        foreach(var user in votes.Keys.ToArray())if(!eligible.Contains(votes[user]))votes.Remove(user);
        // Sorted by display name, with the internal name breaking ties.
        mapDefinitions=eligible.Select(i=>new MapView{Index=i,InternalName=SceneCatalog.GetSceneDef((SceneIndex)i).cachedName,Name=Language.GetString(SceneCatalog.GetSceneDef((SceneIndex)i).nameToken)}).OrderBy(m=>m.Name).ThenBy(m=>m.InternalName).ToArray();
        if(book!=null){if(cachedBook==null)cachedBook=new RuleBook();cachedBook.Copy(book);}
        // Without a rule book the cache stays invalid, so every later call rebuilds the list.
        cachedBlacklist=blacklist;cachedSceneCount=SceneCatalog.sceneDefCount;mapCacheValid=book!=null;
    }
    internal bool HasMaps(){RefreshMaps();return eligible.Count>0;}
    /// <summary>
    /// Only votes from present users count. A result below zero means no map is eligible, so null
    /// is returned and nothing is locked.
    /// </summary>
    internal SceneDef LockWinner(){ if(lockedMap)return lockedMap; RefreshMaps(); var connected=new HashSet<NetworkUserId>(NetworkUser.readOnlyInstancesList.Where(ArenaNetwork.IsUserPresent).Select(u=>u.id)); int winner=MapVotingRules.Preview(eligible.ToArray(),votes.Where(v=>connected.Contains(v.Key)).Select(v=>v.Value).ToArray(),DefaultMapIndex()); if(winner<0)return null; lockedMap=SceneCatalog.GetSceneDef((SceneIndex)winner); Plugin.Log("Arena map vote selected "+lockedMap.cachedName+"."); return lockedMap; }
    /// <summary>
    /// The first call fixes the mode; once it is set, Vote rejects all further votes.
    /// </summary>
    internal ArenaMode LockMode(){ if(!lockedMode.HasValue)lockedMode=(ArenaMode)PreviewMode(); return lockedMode.Value; }
    /// <summary>
    /// Candidates are modes 0, 1 and 2, with the configured default mode as the fallback.
    /// </summary>
    private int PreviewMode(){ var present=new HashSet<NetworkUserId>(NetworkUser.readOnlyInstancesList.Where(ArenaNetwork.IsUserPresent).Select(u=>u.id)); return MapVotingRules.Preview(new[]{0,1,2},modeVotes.Where(v=>present.Contains(v.Key)).Select(v=>v.Value).ToArray(),(int)Plugin.Settings.DefaultMode.Value); }
    internal void Vote(NetworkUser user,int index,bool mode=false){
        // A vote arriving within 0.15 seconds of the same user's last accepted vote is ignored.
        // For example, votes at 10.00 and 10.10 keep only the first, while one at 10.20 is
        // accepted.
        if(!Selected||!NetworkServer.active||!ArenaNetwork.IsUserPresent(user))return; RefreshMaps(); if(lockedMode.HasValue||(mode?index<0||index>2:!eligible.Contains(index)))return; if(lastVotes.TryGetValue(user.id,out float previousVote)&&Time.unscaledTime-previousVote<0.15f)return; lastVotes[user.id]=Time.unscaledTime;
        (mode?modeVotes:votes)[user.id]=index; SendViews();
    }
    private void SendViews(){
        var targets=NetworkUser.readOnlyInstancesList.Where(ArenaNetwork.IsUserPresent).ToArray();
        var identities=new HashSet<NetworkUserId>(targets.Select(u=>u.id));
        // Only present users are counted. Vote has already kept every value between 0 and 2, so
        // the array index stays in range.
        int selectedMode=PreviewMode(); int[] modeVoteCounts=new int[3]; foreach(var vote in modeVotes)if(identities.Contains(vote.Key))modeVoteCounts[vote.Value]++;
        int selectedMap=MapVotingRules.Preview(eligible.ToArray(),votes.Where(v=>identities.Contains(v.Key)).Select(v=>v.Value).ToArray(),DefaultMapIndex());
        Dictionary<int,int> counts=[]; foreach(var vote in votes)if(identities.Contains(vote.Key))counts[vote.Value]=counts.TryGetValue(vote.Value,out int c)?c+1:1;
        var maps=mapDefinitions.Select(definition=>new MapView{Index=definition.Index,InternalName=definition.InternalName,Name=definition.Name,Votes=counts.ContainsKey(definition.Index)?counts[definition.Index]:0}).ToArray();
        foreach(var user in targets){
        LobbyView view=new(){UserId=user.netId.Value,VotedMap=votes.TryGetValue(user.id,out int map)?map:-1,SelectedMap=selectedMap,Maps=maps,SelectedMode=selectedMode,VotedMode=modeVotes.TryGetValue(user.id,out int requested)?requested:-1,ModeVotes=modeVoteCounts};
        // Local users' views are stored directly, and remote users receive the view as JSON.
        if(user.localUser!=null)Views[user.netId.Value]=view; else user.connectionToClient.Send(LobbyId,new SnapshotMessage{Json=JsonUtility.ToJson(view)});
    }}
    private int DefaultMapIndex(){
        // A null setting is treated as empty.
        string configured=(Plugin.Settings.DefaultMap.Value??"").Trim();
        // Matches the internal, base or display name case-insensitively. Otherwise it falls back
        // to the lowest eligible scene index, or -1 when none is eligible.
        foreach(int index in eligible){var d=SceneCatalog.GetSceneDef((SceneIndex)index);if(string.Equals(configured,d.cachedName,StringComparison.OrdinalIgnoreCase)||string.Equals(configured,d.baseSceneName,StringComparison.OrdinalIgnoreCase)||string.Equals(configured,Language.GetString(d.nameToken),StringComparison.OrdinalIgnoreCase))return index;}
        return eligible.Count>0?eligible[0]:-1;
    }
    internal static void ReceiveVote(NetworkMessage message){
        if(!Selected||!NetworkServer.active||!Instance)return;
        // The vote is applied only when the claimed user belongs to the sending connection.
        // Malformed messages are silently dropped.
        try{var request=message.ReadMessage<VoteMessage>(); var user=NetworkUser.readOnlyInstancesList.FirstOrDefault(u=>u&&u.netId.Value==request.UserId); if(user&&user.connectionToClient==message.conn)Instance.Vote(user,request.Map,request.Mode);}catch(Exception){}
    }
    internal static void ReceiveView(NetworkMessage message){
        if(!Selected)return;
        // A snapshot is rejected if it has no map list, more than 512 maps, or a mode count that
        // is not exactly three entries.
        try{var view=JsonUtility.FromJson<LobbyView>(message.ReadMessage<SnapshotMessage>().Json); if(view!=null&&view.Maps!=null&&view.Maps.Length<=512&&view.ModeVotes!=null&&view.ModeVotes.Length==3)Views[view.UserId]=view;}catch(Exception){}
    }
    internal static void Submit(NetworkUser user,int map,bool mode=false){
        if(!Selected||!user||user.localUser==null)return;
        // On the host the vote is applied at once. A client sends it through the first connected
        // client, if there is one.
        if(NetworkServer.active){if(Instance)Instance.Vote(user,map,mode);return;}var client=NetworkClient.allClients.FirstOrDefault(c=>c!=null&&c.isConnected);if(client!=null)client.Send(VoteId,new VoteMessage{UserId=user.netId.Value,Map=map,Mode=mode});
    }
}
