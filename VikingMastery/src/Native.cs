/*
 * Draws a full-screen talent map for skill trees and sends perk purchases, tree resets and some
 * tree-specific actions to the plugin. It also adds an opening button to the game's skills dialog
 * and shows grove effects from network messages near the local player. Tick is called repeatedly:
 * it builds the canvas once the font is loaded, rebuilds it after a scene change, handles the
 * hotkey and closing, and rescales the panel. Each Render destroys every widget it created last
 * time and rebuilds them from the plugin's trees and record. The fixed frame, built by Create,
 * stays until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VikingMastery.Core;
using Tree = VikingMastery.Core.Tree;
namespace VikingMastery
{
    internal sealed class NativeUi : IDisposable
    {
        private readonly Plugin owner;
        private GameObject root;
        private GameObject panel;
        private bool open;
        /// <summary>
        /// blocked records whether this instance turned on GUIManager input blocking, so Release
        /// turns it off only once. confirmReset makes the reset button need two clicks.
        /// </summary>
        private bool blocked, confirmReset;
        /// <summary>
        /// skillIndex indexes owner.Trees; page picks which group of ten skills the left list
        /// shows.
        /// </summary>
        private int skillIndex, page;
        private Text footer;
        /// <summary>
        /// scene holds the scene the canvas was built in, so Tick can tell when to tear it down.
        /// </summary>
        private string selected = "", scene = "";
        /// <summary>
        /// Widgets built by Render. Clear destroys them on each redraw, while the fixed frame built
        /// by Create stays.
        /// </summary>
        private readonly List<GameObject> liveObjects = new List<GameObject>();
        private static readonly Vector2 TopLeft = new Vector2(0, 1);
        private static readonly Color Ink = new Color(0.9f, 0.9f, 0.84f);
        private static readonly Color Gold = new Color(0.94f, 0.72f, 0.36f);
        private static readonly Color Muted = new Color(0.64f, 0.7f, 0.72f);
        private static readonly Color Ready = new Color(0.57f, 0.84f, 0.79f);
        private static readonly Color Locked = new Color(0.38f, 0.45f, 0.48f);
        private static readonly Color Surface = new Color(0.055f, 0.08f, 0.095f, 0.98f);
        /// <summary>
        /// Pivot of the talent map in panel coordinates, with the panel's top-left as origin.
        /// Tier-0 perks connect to this point, and TalentLayout offsets are added to it with Y
        /// flipped.
        /// </summary>
        private static readonly Vector2 Centre = new Vector2(720, -480);

        internal NativeUi(Plugin p){ owner=p; }
        internal void Tick()
        {
            string s=SceneManager.GetActiveScene().name;
            // A scene change throws the whole canvas away so it is rebuilt in the new scene.
            if(root&&s!=scene){Dispose();}
            // Nothing is built until Jotunn's font is loaded, because Label needs it.
            if(!GUIManager.Instance.AveriaSerif)return;
            if(!root){Create();scene=s;}
            // The hotkey is ignored while chat has focus or the console is open, so typing does
            // not toggle the map.
            if(owner.OpenKey.Value.IsDown()&&(!Chat.instance||!Chat.instance.HasFocus())&&!Console.IsVisible())Toggle();
            if(open&&(!Player.m_localPlayer||Player.m_localPlayer.IsDead())){Close();return;}
            if(open&&(Input.GetKeyDown(KeyCode.Escape)||ZInput.GetButtonDown("JoyButtonB")))Close();
            if(open)
            {
                // While a save fault is flagged, the notice shows even if it is empty; otherwise
                // an empty notice falls back to the hint text.
                footer.text=owner.SaveFault?owner.Notice:owner.Notice.Length>0?owner.Notice:"Select a node to inspect it. Learning always requires confirmation with Learn perk.";
                // The panel is scaled to fit the canvas with a 32-unit margin, limited to 0.25–1.
                // Example: a 1280×720 canvas gives min(1248/1540=0.81, 688/900=0.764), so the
                // scale is 0.764.
                Vector2 r=((RectTransform)root.transform).rect.size;var scale=Mathf.Max(.25f,Mathf.Min(1f,Mathf.Min((r.x-32)/1540,(r.y-32)/900)));panel.transform.localScale=Vector3.one*scale;
            }
        }
        internal void Refresh(){if(open)Render();}
        internal void Toggle()
        {
            if(!root){if(!GUIManager.Instance.AveriaSerif)return;Create();scene=SceneManager.GetActiveScene().name;}
            // Opening always cancels a pending reset confirmation. Input blocking follows the open
            // state, and blocked records it for Release.
            open=!open;confirmReset=false;panel.SetActive(open);GUIManager.BlockInput(open);blocked=open;if(open)Render();
        }
        private void Close(){open=false;if(panel)panel.SetActive(false);Release();}
        private void Create()
        {
            root=new GameObject("VikingMastery Talent Map",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
            var canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=30050;
            var scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=.5f;
            panel=Box(root,"VikingMastery",0,0,1540,900,Surface);var r=(RectTransform)panel.transform;r.pivot=r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.anchoredPosition=Vector2.zero;
            Label(panel,"VikingMastery",28,-26,285,44,29);Button(panel,"Close",1394,-28,118,38,Close);
            Box(panel,"Header rule",28,-112,1484,1,new Color(.3f,.36f,.37f));Box(panel,"Skill divider",280,-135,1,666,new Color(.18f,.24f,.26f));
            Box(panel,"Detail divider",1140,-135,1,666,new Color(.18f,.24f,.26f));
            footer=Label(panel,"",28,-855,1484,28,16);footer.color=Muted;panel.SetActive(false);
        }
        /// <summary>
        /// Objects are deactivated before Destroy because Unity destroys them only at the end of
        /// the frame. Without this, old widgets would still show and take clicks this frame.
        /// </summary>
        private void Clear(){foreach(var g in liveObjects)if(g){g.SetActive(false);UnityEngine.Object.Destroy(g);}liveObjects.Clear();}
        private void Track(GameObject g){liveObjects.Add(g);}
        private Text LiveLabel(string text,float x,float y,float w,float h,int size,Color color){var t=Label(panel,text,x,y,w,h,size);t.color=color;Track(t.gameObject);return t;}
        private Button LiveButton(string text,float x,float y,float w,float h,UnityEngine.Events.UnityAction action){var b=Button(panel,text,x,y,w,h,action);Track(b.gameObject);return b;}
        private void Render()
        {
            Clear();var tree=owner.Trees[skillIndex];var d=owner.Data;
            // If the selection is not in the current tree (for example after switching skills),
            // the first tier-0 perk is picked. This needs every tree to have a tier-0 perk.
            if(!tree.Perks.Any(p=>p.Id==selected))selected=tree.Perks.First(p=>p.Tier==0).Id;
            // cap is read from the record but not used below.
            int cap=d?.Get(tree.Id).HighestLevel??0;
            LiveLabel(tree.Name,320,-26,1000,40,31,Ink);LiveLabel(d==null?"Enter a world to see character progression.":d.Available(tree)+" points available   /   "+d.Spent(tree)+" assigned   /   Skill level "+(Player.m_localPlayer?(int)Player.m_localPlayer.GetSkills().GetSkillLevel(owner.Types[tree.Id]):0),322,-73,1010,27,18,Gold);
            LiveLabel("Skills",28,-132,224,30,23,Ink);
            // Shows the ten skills of the current page. The row position uses i%10, so every page
            // starts at the top.
            for(int i=page*10;i<Math.Min(owner.Trees.Count,page*10+10);i++)
            {
                // index is copied into a local so each button's lambda captures its own value, not
                // the loop variable. Picking a skill clears the selection, the reset confirmation
                // and the notice.
                int index=i;var tr=owner.Trees[i];float y=-180-i%10*51;var btn=LiveButton(tr.Name,28,y,224,43,()=>{skillIndex=index;selected="";confirmReset=false;owner.Notice="";Render();});var image=btn.GetComponent<Image>();image.color=index==skillIndex?new Color(.19f,.23f,.23f):new Color(.075f,.1f,.115f);btn.GetComponentInChildren<Text>().color=index==skillIndex?Gold:Ink;if(d!=null)LiveLabel(d.Available(tr).ToString(),223,y-10,24,23,15,index==skillIndex?Gold:Muted);
            }
            // Paging wraps over three pages: +2 mod 3 steps back, so page 0 goes to 2.
            LiveButton("Previous",28,-735,104,37,()=>{page=(page+2)%3;Render();});LiveButton("Next",147,-735,105,37,()=>{page=(page+1)%3;Render();});LiveLabel((page*10+1)+"–"+Math.Min(30,page*10+10)+" of 30",30,-786,220,27,16,Muted);
            DrawTree(tree);var perk=tree.Perks.First(p=>p.Id==selected);
            LiveLabel(perk.Branch,1170,-144,338,32,19,Gold);LiveLabel(perk.Name,1170,-190,338,85,30,Ink);
            LiveLabel(perk.Description,1170,-290,332,180,21,Ink);
            LiveLabel("Skill level "+perk.Level+"   /   "+perk.Cost+" point"+(perk.Cost==1?"":"s")+" per rank\nRank "+(d?.Rank(tree.Id,perk.Id)??0)+" / "+perk.MaxRank+(perk.Mastery?"\nExclusive mastery":""),1170,-490,332,95,18,Muted);
            if(perk.Prerequisite.Length>0)LiveLabel("Requires "+tree.Perks.First(p=>p.Id==perk.Prerequisite).Name,1170,-599,332,52,17,Muted);
            // An empty string means the perk can be bought. Any other text explains why not, and
            // it also decides the Learn button's state and colour.
            string blockReason=d==null?"Enter a world to learn perks.":!owner.Active?"Waiting for synchronized progression.":d.CanBuy(tree,perk,Plugin.Supported(perk));
            LiveLabel(blockReason.Length==0?"Available to learn":blockReason,1170,-663,332,63,18,blockReason.Length==0?Ready:Muted);
            var learn=LiveButton("Learn perk",1170,-738,332,44,()=>{owner.Purchase(tree,perk);Render();});learn.interactable=blockReason.Length==0;
            // The network policy's coins-per-point applies while connected and a policy has
            // arrived; otherwise the local config price applies.
            int price=d?.ResetPrice(tree,owner.Network.Connected&&owner.Network.Policy!=null?owner.Network.Policy.CoinsPerPoint:owner.CoinPrice.Value)??0;
            // The first click only arms the confirmation and redraws. The second click resets the
            // tree. The button is enabled only if points are spent in this tree and progression is
            // active.
            var reset=LiveButton(confirmReset?"Confirm reset · "+price+" coins":"Reset tree · "+price+" coins",1170,-796,332,37,()=>{if(!confirmReset){confirmReset=true;Render();}else{owner.Reset(tree);confirmReset=false;Render();}});reset.interactable=d!=null&&d.Spent(tree)>0&&owner.Active;
            DrawUtilities(tree,d);
            if(EventSystem.current){
            // Node objects are named "node_"+perk id, so the selected perk's glyph can be found
            // again after the rebuild and given focus for controller navigation.
            var selectedNode = liveObjects.FirstOrDefault(g=>g&&g.name=="node_"+selected);
            if(selectedNode) EventSystem.current.SetSelectedGameObject(selectedNode);
        }
        }
        private void DrawTree(Tree tree)
        {
            // Layout offsets become panel positions around Centre, with Y inverted because panel Y
            // grows downward.
            var rec=owner.Data;var layout=TalentLayout.Arrange(tree).ToDictionary(p=>p.Id,p=>Centre+new Vector2(p.X,-p.Y));
            foreach(var p in tree.Perks.Where(p=>p.Tier!=0))
            {
                // Perks with no prerequisite are linked back to Centre.
                var to=layout[p.Id];var from=p.Prerequisite.Length>0?layout[p.Prerequisite]:Centre;
                // The link colour is gold if the perk is learned, sea green if its prerequisite
                // (or, with none, any tier-0 perk) has a rank, and slate otherwise. Links without
                // a prerequisite are dashed.
                bool learned=rec!=null&&rec.Rank(tree.Id,p.Id)>0;bool availableLink=rec!=null&&(p.Prerequisite.Length==0?tree.Perks.Any(q=>q.Tier==0&&rec.Rank(tree.Id,q.Id)>0):rec.Rank(tree.Id,p.Prerequisite)>0);Link(from,to,learned?Gold:availableLink?new Color(.39f,.56f,.54f):new Color(.23f,.3f,.33f),p.Prerequisite.Length==0);
            }
            foreach(var p in tree.Perks.Where(p=>p.Tier==0))Link(layout[p.Id],Centre,new Color(.3f,.38f,.4f),true);
            LiveLabel("Choose a foundation",Centre.x-105,Centre.y-39,210,26,15,Muted).alignment=TextAnchor.MiddleCenter;
            // Nodes are drawn after all links, so glyphs sit on top of the lines.
            foreach(var p in tree.Perks)Node(tree,p,layout[p.Id]);
            LiveLabel("Gold: learned    /    Sea green: available    /    Slate: locked",320,-132,780,25,15,Muted);
        }
        private void Node(Tree tree,Perk perk,Vector2 pos)
        {
            // A node counts as available only when a record exists, progression is active and
            // CanBuy returns no reason.
            var d=owner.Data;int rank=d?.Rank(tree.Id,perk.Id)??0;bool available=d!=null&&owner.Active&&d.CanBuy(tree,perk,Plugin.Supported(perk)).Length==0;
            var color=rank>0?Gold:available?Ready:Locked;
            var g=new GameObject("node_"+perk.Id,typeof(RectTransform),typeof(TalentGlyph),typeof(Button));
            g.transform.SetParent(panel.transform,false);var r=(RectTransform)g.transform;r.anchorMin=r.anchorMax=TopLeft;r.pivot=new Vector2(.5f,.5f);r.anchoredPosition=pos;r.sizeDelta=new Vector2(50,50);
            var glyph=g.GetComponent<TalentGlyph>();glyph.Rim=color;glyph.Mark=rank>0?Gold:available?Ready:new Color(.58f,.65f,.67f);glyph.Fill=new Color(.065f,.1f,.12f);glyph.Symbol=Symbol(perk);glyph.Mastery=perk.Mastery;glyph.Selected=selected==perk.Id;glyph.Rank=rank;glyph.MaxRank=perk.MaxRank;
            var b=g.GetComponent<Button>();b.targetGraphic=glyph;var c=b.colors;c.normalColor=Color.white;c.highlightedColor=new Color(1.2f,1.2f,1.2f);c.selectedColor=new Color(1.2f,1.2f,1.2f);c.pressedColor=new Color(.8f,.8f,.8f);b.colors=c;
            // Clicking a node only changes the selection and redraws; buying goes through the
            // Learn button.
            b.onClick.AddListener(()=>{selected=perk.Id;confirmReset=false;Render();});Track(g);
        }
        /// <summary>
        /// Picks a glyph symbol index from keywords in the effect, branch and name. The first match
        /// in check order wins, so "ember heal" returns 7, because heal is tested before fire.
        /// </summary>
        private static int Symbol(Perk p)
        {
            string text=(p.Effect+" "+p.Branch+" "+p.Name).ToLowerInvariant();
            if(text.Contains("heal")||text.Contains("restor"))return 7;
            if(text.Contains("fire")||text.Contains("pyro")||text.Contains("ember"))return 2;
            if(text.Contains("druid")||text.Contains("nature")||text.Contains("familiar")||text.Contains("grow")||text.Contains("forag"))return 3;
            if(text.Contains("block")||text.Contains("armor")||text.Contains("resist")||text.Contains("guard"))return 1;
            if(text.Contains("bow")||text.Contains("arrow")||text.Contains("bolt")||text.Contains("speed")||text.Contains("run"))return 4;
            if(text.Contains("craft")||text.Contains("repair")||text.Contains("cook")||text.Contains("farm"))return 6;
            if(text.Contains("magic")||text.Contains("eitr")||text.Contains("summon")||text.Contains("storm")||text.Contains("frost"))return 5;
            return 0;
        }
        private void Link(Vector2 from,Vector2 to,Color color,bool dashed)
        {
            // Each end is pulled in by 22 units so the line stops at the node rims. If the nodes
            // are under 1 unit apart, or so close that trimming reverses the direction, no line is
            // drawn.
            var delta=to-from;if(delta.magnitude<1f)return;var direction=delta.normalized;from+=direction*22;to-=direction*22;if(Vector2.Dot(to-from,direction)<0)return;
            if(dashed)
            {
                // Dashes are 5 units long every 11 units, and the last one is clipped to the end.
                // Example: a length of 30 gives dashes at 0–5, 11–16 and 22–27.
                float total=(to-from).magnitude;for(float p=0;p<total;p+=11)Segment(from+direction*p,from+direction*Mathf.Min(p+5,total),color,1.5f);
            }
            else Segment(from,to,color,2);
        }
        private void Segment(Vector2 a,Vector2 b,Color color,float width)
        {
            // The pivot is at the left-middle, so the bar starts at a and rotates about it towards
            // b. Raycasts are off so lines never block node clicks.
            var g=Box(panel,"Talent connection",a.x,a.y,(b-a).magnitude,width,color);var r=(RectTransform)g.transform;r.pivot=new Vector2(0,.5f);r.anchoredPosition=a;
            r.localRotation=Quaternion.Euler(0,0,Mathf.Atan2((b-a).y,(b-a).x)*Mathf.Rad2Deg);g.GetComponent<Image>().raycastTarget=false;Track(g);
        }
        private void DrawUtilities(Tree tree,Record data)
        {
            if(tree.Id=="druid"&&data!=null&&owner.Active)
            {
                var choices=DruidRuntime.Options();
                // IndexOf returns -1 for a familiar not in the list, so the next press picks the
                // first choice. With three choices, index 2 wraps to 0.
                LiveButton("Familiar: "+data.Familiar,320,-809,350,34,()=>{if(choices.Length==0){owner.Notice="Learn a familiar perk first.";return;}int i=Array.IndexOf(choices,data.Familiar);data.Familiar=choices[(i+1)%choices.Length];owner.Save();Render();});
                LiveButton("Dismiss familiar",690,-809,350,34,()=>{DruidRuntime.DismissFamiliars();});
            }
            if(tree.Id=="animal_husbandry" && data!=null && owner.Active){
                LiveButton("Bond nearest tame",320,-809,350,34,()=>{owner.Notice=HusbandryRuntime.BondNearest();});
                LiveButton("Recall companion",690,-809,350,34,HusbandryRuntime.Recall);
            }
            // The exploration button appears only while ExplorationRuntime offers a label, whether
            // or not a record exists.
            if(tree.Id=="exploration" && ExplorationRuntime.OfferLabel.Length>0)
                LiveButton(ExplorationRuntime.OfferLabel,320,-809,720,34,()=>{ExplorationRuntime.Confirm();Render();});
        }
        [HarmonyPatch(typeof(SkillsDialog), "Setup")] private static class SkillsButton
        {
            private static void Postfix(SkillsDialog __instance)
            {
                // Setup can run more than once on the same dialog. The named-child check stops
                // duplicate buttons from being added.
                if(!Plugin.Instance||__instance.transform.Find("VikingMasteryButton"))return;
                var button=Button(__instance.gameObject,"VikingMastery",15,-15,180,38,()=>Plugin.Instance.Ui?.Toggle());
                button.gameObject.name="VikingMasteryButton";
            }
        }
        private static GameObject Box(GameObject parent,string name,float x,float y,float w,float h,Color color)
        {
            // Anchors and pivot are set to the top-left corner, so x grows rightward and y must be
            // negative to move down.
            var g=new GameObject(name,typeof(RectTransform),typeof(Image));g.transform.SetParent(parent.transform,false);var r=(RectTransform)g.transform;r.anchorMin=r.anchorMax=r.pivot=TopLeft;r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(w,h);g.GetComponent<Image>().color=color;return g;
        }
        private static Text Label(GameObject parent,string value,float x,float y,float width,float height,int size)
        {
            // Rich text is off so perk text shows literally. Raycasts are off so labels never take
            // clicks meant for the button under them.
            var g=GUIManager.Instance.CreateText(value,parent.transform,TopLeft,TopLeft,new Vector2(x,y),GUIManager.Instance.AveriaSerif,size,Ink,false,Color.black,width,height,false);((RectTransform)g.transform).pivot=TopLeft;var t=g.GetComponent<Text>();t.alignment=TextAnchor.UpperLeft;t.supportRichText=false;t.raycastTarget=false;return t;
        }
        private static Button Button(GameObject parent,string value,float x,float y,float width,float height,UnityEngine.Events.UnityAction action)
        {
            // The label is inset 12 units horizontally and 7 from the top inside the frame. A
            // highlight tint above 1 brightens the frame on hover or selection.
            var frame=Box(parent,value,x,y,width,height,new Color(.13f,.18f,.2f));var b=frame.AddComponent<Button>();b.targetGraphic=frame.GetComponent<Image>();b.onClick.AddListener(action);var t=Label(frame,value,12,-7,width-24,height-12,18);t.alignment=TextAnchor.MiddleLeft;var c=b.colors;c.disabledColor=new Color(.35f,.4f,.42f,.7f);c.highlightedColor=new Color(1.25f,1.25f,1.25f);c.selectedColor=c.highlightedColor;b.colors=c;return b;
        }
        private void Release(){if(blocked){GUIManager.BlockInput(false);blocked=false;}}
        /// <summary>
        /// Safe to call repeatedly: input blocking is released first, then tracked widgets and the
        /// root are destroyed, and the references are nulled so Tick rebuilds later.
        /// </summary>
        public void Dispose(){Release();Clear();if(root)UnityEngine.Object.Destroy(root);root=null;panel=null;open=false;}
    }
    internal static class NetworkVisuals
    {
        internal static void Grove(Envelope m)
        {
            // A message is dropped if its key is missing or longer than 64 characters, its
            // coordinates fail the wire checks, or its duration is not finite within (0, 20].
            if (m.Choice == null || m.Choice.Length > 64 || !WireLimits.Coordinates(m) || !WireLimits.Finite(m.Duration) || m.Duration <= 0 || m.Duration > 20) return;
            var at=new Vector3(m.X,m.Y,m.Z);
            // Effects farther than 80 units from the local player are not spawned.
            if(!Player.m_localPlayer || Vector3.Distance(Player.m_localPlayer.transform.position,at)>80f)return;
            // One effect is kept per key. A repeat at the same position (within 0.1) is ignored,
            // and a moved grove replaces the old effect.
            GameObject old; if(groves.TryGetValue(m.Choice,out old)&&old&&Vector3.Distance(old.transform.position,at)<.1f)return;
            if (old)
                UnityEngine.Object.Destroy(old);
            var prefab=ZNetScene.instance.GetPrefab("vfx_Greydwarf_Shaman_heal");if(!prefab)return;
            // Unity destroys the effect after Duration seconds on its own. The dictionary entry
            // then tests false, so a later message spawns a new one.
            var g=UnityEngine.Object.Instantiate(prefab,at,Quaternion.identity);groves[m.Choice]=g;UnityEngine.Object.Destroy(g,m.Duration);
        }
        /// <summary>
        /// Shared across all messages, keyed by the message's Choice string.
        /// </summary>
        private static readonly Dictionary<string,GameObject> groves=new Dictionary<string,GameObject>();
    }
}
