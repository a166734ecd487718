/*
 * Builds a single modal overlay for editing an item or equipment blacklist that is stored as one
 * string config entry, or for viewing such a string read-only. Create closes any open window and
 * then calls Show. Show lists the catalog pickups, borrows the command-artifact picker panel for a
 * fixed grid of cells, and builds the search, filter and footer controls. Search and filter
 * changes run Refilter, then RefreshPage, then RefreshCell. Clicks edit an in-memory
 * BlacklistSelection, and Save writes its serialized form back to the entry. Dismiss and OnDestroy
 * hide the window and give the shared event system back its cursor counts and previous focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Networking = UnityEngine.Networking;
namespace ArenaPvP {
internal sealed class ArenaBlacklistSettings : MonoBehaviour {
    /// <summary>
    /// The grid is 12 columns by 6 rows, so one page holds 72 cells.
    /// </summary>
    const int Columns = 12, PageSize = Columns * 6;
    /// <summary>
    /// Only one window exists at a time; Create closes the current one before assigning a new one.
    /// </summary>
    static ArenaBlacklistSettings instance;
    ConfigEntry<string> setting; bool requireHost, readOnly, equipment; BlacklistSelection selection;
    Entry[] catalog, filtered; int page, filter; bool bannedOnly; Entry selected;
    TMP_Text heading, pageLabel, status; TMP_InputField search;
    MPButton[] buttons; MPButton previous, next, filterButton, bannedButton, apply, back;
    MPEventSystem eventSystem; GameObject previousSelection, canvasObject; TMP_FontAsset font;
    /// <summary>
    /// Dismiss sets this to the current frame, so other code can tell whether a window closed
    /// during this frame.
    /// </summary>
    internal static int LastClosedFrame { get; private set; } = -1;
    /// <summary>
    /// Uses Unity's object truthiness, so this turns false once the instance has been destroyed.
    /// </summary>
    internal static bool IsOpen => instance;
    internal static void CloseOpen() { if (instance) instance.Dismiss(); }
    /// <summary>
    /// Recognizes blacklist rules by their displayed setting title, not by the raw key text.
    /// </summary>
    internal static bool IsRule(string key) { var title=SettingsLayout.Title(key); return title=="Banned internal item names"||title=="Banned internal equipment names"; }
    internal static bool EquipmentRule(string key)=>SettingsLayout.Title(key)=="Banned internal equipment names";
    internal static string RuleTitle(string key)=>EquipmentRule(key)?"Equipment blacklist":"Item blacklist";
    /// <summary>
    /// The config section becomes the profile text, and Show drops its first three characters for
    /// the heading.
    /// </summary>
    internal static void Open(ConfigEntry<string> entry,bool gear,bool hostOnly=false){Create(entry,entry.Value,gear,hostOnly,false,entry.Definition.Section);}
    /// <summary>
    /// A window with no entry can never pass CanEdit, so all of its edit paths return early.
    /// </summary>
    internal static void OpenReadOnly(string values,bool gear,string profile){Create(null,values,gear,true,true,profile);}
    static void Create(ConfigEntry<string>entry,string values,bool gear,bool hostOnly,bool viewOnly,string profile){
        // Host-only windows need a selected arena lobby, and editable ones also need an active
        // server. Update applies the same test each frame and closes the window when it fails.
        if(hostOnly && (!ArenaLobby.Selected||(!viewOnly&&!Networking.NetworkServer.active))) return;
        CloseOpen(); instance=new GameObject("RiskOfArena Blacklist").AddComponent<ArenaBlacklistSettings>();
        instance.setting=entry; instance.requireHost=hostOnly; instance.readOnly=viewOnly; instance.equipment=gear; instance.selection=new BlacklistSelection(values);
        // Any failure while building, such as missing picker assets or a profile shorter than
        // three characters, is logged and the half-built window is removed.
        try{instance.Show(profile);}catch(Exception error){Plugin.Warn("Could not open item blacklist: "+error);instance.Dismiss();}
    }
    /// <summary>
    /// Host-only edits also require the setting to be one of the plugin's match entries, so checks
    /// made at open time are repeated on every edit.
    /// </summary>
    bool CanEdit()=>!readOnly&&setting!=null&&(!requireHost||(Networking.NetworkServer.active&&ArenaLobby.Selected&&Plugin.Settings.MatchEntries.Contains(setting)));
    void Show(string profile) {
        eventSystem=MPEventSystem.readOnlyInstancesList.FirstOrDefault(e=>e);
        // Raising both cursor-opener counts shows the cursor while the window is open. OnDestroy
        // lowers them again, never below zero.
        if(eventSystem){previousSelection=eventSystem.currentSelectedGameObject;eventSystem.cursorOpenerCount++;eventSystem.cursorOpenerForGamepadCount++;}
        var prefab=CommandArtifactManager.commandCubePrefab?CommandArtifactManager.commandCubePrefab.GetComponent<PickupPickerController>():null;
        var panelPrefab=prefab&&prefab.panelPrefab?prefab.panelPrefab.GetComponent<PickupPickerPanel>():null;
        // The grid reuses the command cube's picker panel, so the window cannot be built until
        // that prefab is loaded.
        if(!panelPrefab) throw new InvalidOperationException("Command visual assets are not ready.");
        font=HGTextMeshProUGUI.defaultLanguageFont?HGTextMeshProUGUI.defaultLanguageFont:TMP_Settings.defaultFontAsset;
        var found=new List<Entry>();
        // Walks every catalog index and skips indices with no definition or no pickup.
        for(int i=0;i<(equipment?EquipmentCatalog.equipmentCount:ItemCatalog.itemCount);i++) {
            var item=equipment?null:ItemCatalog.GetItemDef((ItemIndex)i); var equipmentDef=equipment?EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i):null;
            if(!item && !equipmentDef) continue;
            var pickup=item ? PickupCatalog.FindPickupIndex(item.itemIndex) : PickupCatalog.FindPickupIndex(equipmentDef.equipmentIndex);
            if(pickup==PickupIndex.none)continue;
            string name=item ? item.name : equipmentDef.name;
            string token=item ? item.nameToken : equipmentDef.nameToken;
            string translated=Language.GetString(token ?? "");
            // Falls back to the internal name when the language has no text or returns the token
            // unchanged.
            if(string.IsNullOrWhiteSpace(translated)||translated==token)translated=name;
            // Hidden or tierless items are flagged Internal. The two named level items are
            // Reserved, so they always show Off and cannot be edited.
            found.Add(new Entry{Name=name,Title=translated,Pickup=pickup.value,Category=equipment?(int)(equipmentDef.isLunar?EssenceKind.Lunar:EssenceKind.Equipment):(int)ItemPool.Category(pickup.value),Internal=item&&(item.hidden||item.tier==ItemTier.NoTier),Reserved=!equipment&&(name=="LevelBonus"||name=="UseAmbientLevel")});
        }
        // Sorting on the bool puts regular pickups (false) before internal ones. Each group is
        // then ordered by category and by case-insensitive title.
        catalog=found.OrderBy(e=>e.Internal).ThenBy(e=>e.Category).ThenBy(e=>e.Title,StringComparer.CurrentCultureIgnoreCase).ToArray();
        canvasObject=new GameObject("Blacklist canvas",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster),typeof(MPEventSystemProvider),typeof(Image));
        // A sorting order of 200 draws the overlay above ordinary screen-space canvases with a
        // lower order.
        canvasObject.transform.SetParent(transform,false);var canvas=canvasObject.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=200;
        // Layout numbers below are in 1920x1080 reference pixels, scaled by width and height
        // equally.
        var scaler=canvasObject.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=.5f;
        canvasObject.GetComponent<MPEventSystemProvider>().eventSystem=eventSystem;canvasObject.GetComponent<MPEventSystemProvider>().fallBackToMainEventSystem=true;
        canvasObject.GetComponent<Image>().color=new Color(0,0,0,.5f);
        var window=new GameObject("Blacklist panel",typeof(RectTransform),typeof(Image));window.transform.SetParent(canvasObject.transform,false);
        var windowRect=window.GetComponent<RectTransform>();windowRect.anchorMin=new Vector2(.05f,.05f);windowRect.anchorMax=new Vector2(.95f,.95f);windowRect.offsetMin=windowRect.offsetMax=Vector2.zero;window.GetComponent<Image>().color=new Color(.04f,.07f,.09f,.92f);ArenaStyle.Border(window,new Color(.55f,.95f,.3f),2);
        heading=Label(window.transform,(equipment?"Equipment blacklist":"Item blacklist")+" - "+profile.Substring(3),32);Place(heading.rectTransform,20,12,-20,48);heading.fontStyle=FontStyles.Bold|FontStyles.Italic;
        Place(Label(window.transform,readOnly?"Host settings - view only. On: allowed. Off: banned. A number is the maximum held stack.":"Left-click: On / Off. Right-click: increase stack limit. Shift + right-click: decrease (zero removes the limit).\nOn allows rewards; Off bans them. Apply saves this mode; active hosts update immediately.",19).rectTransform,20,65,-20,54);
        search=Search(window.transform);Place(search.GetComponent<RectTransform>(),40,130,-590,44);
        // The filter cycles 0..2 for equipment and 0..7 for items, matching the label arrays in
        // RefreshPage.
        filterButton=Button(window.transform,"All rarities",()=>{filter=(filter+1)%(equipment?3:8);Refilter();});Place(filterButton.GetComponent<RectTransform>(),1160,130,-280,44);
        bannedButton=Button(window.transform,"Show all",()=>{bannedOnly=!bannedOnly;Refilter();});Place(bannedButton.GetComponent<RectTransform>(),1460,130,-40,44);
        var panel=ArenaCommandPanel.Create(window,panelPrefab);
        panel.maxColumnCount=Columns;
        panel.gridlayoutGroup.constraint=GridLayoutGroup.Constraint.FixedColumnCount;
        panel.gridlayoutGroup.constraintCount=Columns;
        panel.gridlayoutGroup.cellSize=new Vector2(122,88);
        panel.gridlayoutGroup.spacing=new Vector2(8,8);
        var grid=panel.buttonContainer;
        grid.anchorMin=grid.anchorMax=new Vector2(.5f,1);
        grid.pivot=new Vector2(.5f,1);
        grid.anchoredPosition=new Vector2(0,-193);
        grid.sizeDelta=new Vector2(1552,568);
        // A fixed set of 72 buttons is created once and then rebound for each page rather than
        // rebuilt.
        buttons=panel.Populate(Enumerable.Range(0,PageSize).Select(i=>new PickupPickerController.Option{available=true}).ToArray());
        // The loop variable is copied into index because all closures would otherwise share one i
        // and see 72 after the loop.
        for(int i=0;i<PageSize;i++) {int index=i;artwork[i]=buttons[i].GetComponentInParent<ArenaOptionArt>();ArenaStyle.Fill(artwork[i].Image.rectTransform,20,6,20,27);names[i]=Label(buttons[i].transform.parent,"",13);Place(names[i].rectTransform,3,62,-3,23);names[i].enableAutoSizing=true;names[i].fontSizeMin=10;names[i].fontSizeMax=13;names[i].richText=false;states[i]=Label(buttons[i].transform.parent,"",13);Place(states[i].rectTransform,3,1,-84,20);
            limits[i]=Label(buttons[i].transform.parent,"",22);limits[i].alignment=TextAlignmentOptions.BottomRight;limits[i].enableAutoSizing=true;limits[i].fontSizeMin=10;limits[i].fontSizeMax=22;ArenaStyle.Fill(limits[i].rectTransform,60,38,5,24);limits[i].fontStyle=FontStyles.Bold;
            // The right-click handler sends -1 while either Shift key is held and +1 otherwise.
            // Selection only updates the status line.
            buttons[i].onClick.AddListener(()=>Toggle(index));var right=buttons[i].gameObject.AddComponent<ArenaBlacklistRightClick>();right.Clicked=()=>Adjust(index,Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift)?-1:1);right.Selected=()=>{selected=shown[index];RefreshStatus();};
        }
        status=Label(window.transform,"",17);Place(status.rectTransform,25,775,-25,34);
        // Page bounds are not checked here; RefreshPage clamps the page and disables the button at
        // either end.
        previous=Button(window.transform,"Previous",()=>{page--;RefreshPage();});Footer(previous,-610,92,210);
        pageLabel=Label(window.transform,"",18);var pageRect=pageLabel.rectTransform;pageRect.anchorMin=pageRect.anchorMax=new Vector2(.5f,0);pageRect.pivot=new Vector2(.5f,0);pageRect.anchoredPosition=new Vector2(0,99);pageRect.sizeDelta=new Vector2(440,30);
        next=Button(window.transform,"Next",()=>{page++;RefreshPage();});Footer(next,610,92,210);
        var down=Button(window.transform,"Limit -",()=>AdjustSelected(-1));Footer(down,-600,26,170);down.interactable=!readOnly;
        var up=Button(window.transform,"Limit +",()=>AdjustSelected(1));Footer(up,-410,26,170);up.interactable=!readOnly;
        // With no Apply button in read-only mode, Back moves to the center.
        back=Button(window.transform,"Back",Dismiss);Footer(back,readOnly?0:100,26,240);
        if(!readOnly){apply=Button(window.transform,"Apply",Save);Footer(apply,390,26,240);}
        Refilter();
        if(eventSystem)eventSystem.SetSelectedGameObject(search.gameObject);
    }
    void Refilter() {
        string text=search.text.Trim();
        // Search text matches either the localized title, using the current culture, or the
        // internal name, compared ordinally. Banned-only mode keeps reserved entries and entries
        // whose selection limit is zero or more.
        filtered=catalog.Where(e=>(text.Length==0||e.Title.IndexOf(text,StringComparison.CurrentCultureIgnoreCase)>=0||e.Name.IndexOf(text,StringComparison.OrdinalIgnoreCase)>=0)&&(!bannedOnly||e.Reserved||selection.Limit(e.Name)>=0)&&MatchesFilter(e)).ToArray();
        // Any change sends the view back to the first page.
        page=0;RefreshPage();
    }
    bool MatchesFilter(Entry entry){
        // Filter 0 passes everything. For equipment, 1 selects ordinary and 2 selects lunar.
        if(filter==0)return true; if(equipment)return entry.Category==(int)new[]{EssenceKind.Equipment,EssenceKind.Lunar}[filter-1];
        // Filter positions 1..7 map to item categories 0,1,2,3,4,6,7, so category 5 appears only
        // under All rarities.
        int[] ids={-1,0,1,2,3,4,6,7}; return entry.Category==ids[filter];
    }
    void RefreshPage() {
        // Page count rounds up and is at least 1. For example, 150 matches give (150+71)/72 = 3
        // pages. The selection is cleared because cells are about to be rebound.
        int pages=Math.Max(1,(filtered.Length+PageSize-1)/PageSize);page=Math.Max(0,Math.Min(page,pages-1));selected=null;
        for(int i=0;i<PageSize;i++) { int index=page*PageSize+i;shown[i]=index<filtered.Length?filtered[index]:null;
            // Cells past the end of the filtered list are hidden, so the last page may be partly
            // empty.
            buttons[i].transform.parent.gameObject.SetActive(shown[i]!=null);if(shown[i]==null)continue;
            names[i].text=shown[i].Title;artwork[i].Bind(shown[i].Pickup);RefreshCell(i);ArenaDescriptions.BindPickup(buttons[i],new PickupIndex(shown[i].Pickup));
            // Left and right stay inside the row, and right stops at the last existing entry. The
            // top row moves up to the search box, and a cell with nothing below it moves down to
            // Back.
            var nav=buttons[i].navigation;nav.mode=Navigation.Mode.Explicit;nav.selectOnLeft=i%Columns>0?buttons[i-1]:null;nav.selectOnRight=i%Columns+1<Columns&&index+1<filtered.Length&&i+1<PageSize?buttons[i+1]:null;nav.selectOnUp=i<Columns?(Selectable)search:buttons[i-Columns];nav.selectOnDown=index+Columns<filtered.Length&&i+Columns<PageSize?buttons[i+Columns]:(Selectable)back;buttons[i].navigation=nav;
        }
        previous.interactable=page>0;next.interactable=page+1<pages;pageLabel.text="Page "+(page+1)+" / "+pages+" - "+filtered.Length+" pickups";filterButton.GetComponentInChildren<TMP_Text>().text=equipment?new[]{"All rarities","Ordinary","Lunar"}[filter]:new[]{"All rarities","White","Green","Red","Lunar","Void","Boss","Other"}[filter];bannedButton.GetComponentInChildren<TMP_Text>().text=bannedOnly?"Bans / limits":"Show all";RefreshStatus();
    }
    void RefreshCell(int i) {
        // A cell counts as Off when it is reserved or its name is in the selection. A limit number
        // shows only when the cell is On and the limit is positive.
        var entry=shown[i];bool off=entry.Reserved||selection.Contains(entry.Name);int limit=selection.Limit(entry.Name);
        states[i].text=off?"Off":"On";states[i].color=off?new Color(.72f,.72f,.72f):new Color(.65f,1,.6f);artwork[i].Image.color=off?new Color(.45f,.45f,.45f,.65f):Color.white;limits[i].text=!off&&limit>0?limit.ToString():"";
    }
    /// <summary>
    /// Clicking also makes the cell the selected entry, so the footer limit buttons act on it.
    /// </summary>
    void Toggle(int i) { if(!CanEdit()||shown[i]==null||shown[i].Reserved)return;selected=shown[i];selection.Toggle(selected.Name);RefreshCell(i);RefreshStatus(); }
    void Adjust(int i,int amount) { if(!CanEdit()||shown[i]==null||shown[i].Reserved)return;selected=shown[i];selection.Adjust(selected.Name,amount);RefreshCell(i);RefreshStatus(); }
    /// <summary>
    /// Limit buttons act only while the selected entry is on the current page.
    /// </summary>
    void AdjustSelected(int amount){if(selected==null)return;int i=Array.IndexOf(shown,selected);if(i>=0)Adjust(i,amount);}
    void RefreshStatus() { if(status)status.text=selected==null?"Hover an icon for its full description. Search includes internal names; all loaded DLC and custom definitions are shown.":selected.Title+" - "+(selected.Reserved?"Reserved by the level system":selection.Contains(selected.Name)?"Off - banned":selection.Limit(selected.Name)>0?"On - maximum "+selection.Limit(selected.Name)+" held":"On - unlimited")+(selected.Internal?" (internal item)":""); }
    void Save() {
        // A window that cannot edit closes without writing anything.
        if(!CanEdit()){Dismiss();return;}
        // Host edits go through ArenaHostSettings. If that refuses, the window stays open with the
        // changes unsaved.
        if(requireHost&&!ArenaHostSettings.TryEdit(setting,selection.Serialize()))return;
        // The config file is saved on both paths; only the direct assignment is limited to
        // non-host windows.
        if(!requireHost)setting.Value=selection.Serialize();setting.ConfigFile.Save();
        // When a match is running on this server, item rules are reapplied and snapshots are sent
        // right away.
        if(Plugin.Active&&Networking.NetworkServer.active&&ArenaMatch.Instance){ArenaMatch.Instance.RefreshItemRules();ArenaNetwork.SendSnapshots();}
        Plugin.Log("Saved "+setting.Definition.Section+" "+(equipment?"equipment":"item")+" bans/limits.");Dismiss();
    }
    void Update(){if((requireHost&&(!ArenaLobby.Selected||(!readOnly&&!Networking.NetworkServer.active)))||Input.GetKeyDown(KeyCode.Escape))Dismiss();}
    /// <summary>
    /// Unity destroys the object later, so the canvas is hidden now to avoid one more visible
    /// frame.
    /// </summary>
    void Dismiss(){LastClosedFrame=Time.frameCount;if(canvasObject)canvasObject.SetActive(false);Destroy(gameObject);}
    /// <summary>
    /// Because destruction is deferred, a window replaced by Create sees the new instance here. It
    /// passes its saved focus on instead of restoring it. Only the last window closed restores
    /// focus and clears instance.
    /// </summary>
    void OnDestroy(){if(eventSystem){if(instance==this)eventSystem.SetSelectedGameObject(previousSelection?previousSelection:null);else if(instance)instance.previousSelection=previousSelection;eventSystem.cursorOpenerCount=Math.Max(0,eventSystem.cursorOpenerCount-1);eventSystem.cursorOpenerForGamepadCount=Math.Max(0,eventSystem.cursorOpenerForGamepadCount-1);}if(instance==this)instance=null;}
    TMP_Text Label(Transform parent,string text,int size){var label=ArenaStyle.Label(parent,"Label",font,size,TextAlignmentOptions.Center);label.text=text;return label;}
    MPButton Button(Transform parent,string text,UnityAction action){
        var button=new GameObject(text,typeof(RectTransform),typeof(Image));button.transform.SetParent(parent,false);button.GetComponent<Image>().color=new Color(.18f,.22f,.25f,.65f);ArenaStyle.Border(button,new Color(.8f,.9f,.9f),1);
        var component=button.AddComponent<MPButton>();component.targetGraphic=button.GetComponent<Image>();component.onClick.AddListener(action);
        var label=Label(button.transform,text,20);ArenaStyle.Fill(label.rectTransform,5,3,5,3);return component;
    }
    TMP_InputField Search(Transform parent){
        var field=new GameObject("Search items",typeof(RectTransform),typeof(Image));field.transform.SetParent(parent,false);field.GetComponent<Image>().color=new Color(.12f,.19f,.22f,.9f);
        var viewport=new GameObject("Text viewport",typeof(RectTransform),typeof(RectMask2D));viewport.transform.SetParent(field.transform,false);ArenaStyle.Fill(viewport.GetComponent<RectTransform>(),12,4,12,4);
        var text=Label(viewport.transform,"",20);text.richText=false;text.alignment=TextAlignmentOptions.MidlineLeft;ArenaStyle.Fill(text.rectTransform,0,0,0,0);
        var placeholder=Label(viewport.transform,"Search items...",20);placeholder.color=new Color(.7f,.75f,.8f);placeholder.alignment=TextAlignmentOptions.MidlineLeft;ArenaStyle.Fill(placeholder.rectTransform,0,0,0,0);
        var component=field.AddComponent<TMP_InputField>();component.textViewport=viewport.GetComponent<RectTransform>();component.textComponent=text;component.placeholder=placeholder;component.targetGraphic=field.GetComponent<Image>();component.lineType=TMP_InputField.LineType.SingleLine;
        // Every keystroke refilters and resets the page.
        component.onValueChanged.AddListener(_=>Refilter());return component;
    }
    /// <summary>
    /// Stretches across the parent's width from its top edge. The right value is a negative inset;
    /// for example, (20,12,-20,48) spans from 20 in at each side and from 12 to 60 below the top.
    /// </summary>
    static void Place(RectTransform r,float left,float top,float right,float height){r.anchorMin=new Vector2(0,1);r.anchorMax=Vector2.one;r.pivot=new Vector2(.5f,1);r.offsetMin=new Vector2(left,-top-height);r.offsetMax=new Vector2(right,-top);}
    /// <summary>
    /// Anchors to the bottom center, offset by x, raised by y, and sized width by 44.
    /// </summary>
    static void Footer(MPButton button,float x,float y,float width){RectTransform r=button.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=new Vector2(.5f,0);r.pivot=new Vector2(.5f,0);r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(width,44);}
    /// <summary>
    /// Pickup stores the raw pickup index value; Category holds either an EssenceKind or an
    /// item-pool category as an int.
    /// </summary>
    sealed class Entry { internal string Name,Title;internal int Pickup,Category;internal bool Reserved,Internal; }
    /// <summary>
    /// These arrays are indexed by grid cell, not catalog position, and are rebound on each page.
    /// </summary>
    readonly Entry[] shown=new Entry[PageSize];readonly TMP_Text[] names=new TMP_Text[PageSize],states=new TMP_Text[PageSize],limits=new TMP_Text[PageSize];
    readonly ArenaOptionArt[] artwork=new ArenaOptionArt[PageSize];
}
internal sealed class ArenaBlacklistRightClick:MonoBehaviour,IPointerClickHandler,ISelectHandler {
    internal Action Clicked, Selected;
    /// <summary>
    /// Any click updates the selected entry; only the right button adjusts the limit, since left
    /// clicks reach the button's own onClick.
    /// </summary>
    public void OnPointerClick(PointerEventData e){Selected?.Invoke();if(e.button==PointerEventData.InputButton.Right)Clicked?.Invoke();}
    /// <summary>
    /// Keyboard or gamepad focus also updates the status line.
    /// </summary>
    public void OnSelect(BaseEventData e){Selected?.Invoke();}
}
}
