/*
 * Shows building models on the map once the camera zooms in. Create attaches the component to the
 * camera and makes a hidden root. LateUpdate then rebuilds the models near the view at most every
 * 0.16 seconds of unscaled time. Each refresh records what it places in _visible and reuses live
 * instances keyed by province and building kind. It destroys any instance it did not place again,
 * so after each refresh _models holds exactly the placed models.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory {
    internal sealed class WorldBuildingView : MonoBehaviour {
        /// <summary>
        /// Above DetailZoom orthographic size nothing shows; ModelLimit caps the models placed in
        /// one refresh.
        /// </summary>
        const float DetailZoom=74f;const int ModelLimit=54;
        static readonly Quaternion Tilt=Quaternion.Euler(-67f,0,0);
        /// <summary>
        /// Slot positions around a province anchor at the full scale of 0.55. They shrink with the
        /// model scale, and each province tracks its used slots as bits 0 to 5.
        /// </summary>
        static readonly Vector2[] Offsets={new Vector2(-2.2f,-2.5f),new Vector2(2.2f,-2.5f),new Vector2(0,2.5f),new Vector2(3.8f,0),new Vector2(-3.8f,0),Vector2.zero};
        /// <summary>
        /// Earlier kinds claim slots first; once a kind finds no slot, the later kinds of that
        /// province are skipped.
        /// </summary>
        static readonly BuildingId[] BuildingOrder={BuildingId.Fort,BuildingId.Walls,BuildingId.Harbor,BuildingId.Shipyard,BuildingId.CoastalWorks,
            BuildingId.Barracks,BuildingId.EngineerCamp,BuildingId.Outpost,BuildingId.Market,BuildingId.Workshop,BuildingId.School,BuildingId.Academy,BuildingId.Printworks,
            BuildingId.Training,BuildingId.Office,BuildingId.Granary,BuildingId.Arsenal,BuildingId.BridgeStation,BuildingId.Caravanserai,BuildingId.Irrigation};
        GameState _state;Camera _camera;WorldReliefView _relief;Transform _root;float _refreshAt;
        readonly Dictionary<(int,BuildingId),(GameObject prefab,GameObject instance)> _models=new Dictionary<(int, BuildingId), (GameObject, GameObject)>();
        readonly HashSet<(int,BuildingId)> _visible=new HashSet<(int, BuildingId)>();
        /// <summary>
        /// Keys to remove are collected first, because _models cannot change while it is being
        /// enumerated.
        /// </summary>
        readonly List<(int,BuildingId)> _retired=new List<(int, BuildingId)>();
        readonly List<(int,Vector2,float)> _nearby=new List<(int, Vector2, float)>();
        internal static void Create(GameState state,Camera camera,WorldReliefView relief){var view=camera.gameObject.AddComponent<WorldBuildingView>();view._state=state;view._camera=camera;view._relief=relief;view._root=new GameObject("World province buildings").transform;view._root.gameObject.SetActive(false);}
        /// <summary>
        /// An inactive root refreshes at once instead of waiting for the throttle.
        /// </summary>
        void LateUpdate(){float zoom=_camera.orthographicSize; if(_state.Player==null||_state.IsObserver||zoom>DetailZoom){_root.gameObject.SetActive(false);return;} if(_root.gameObject.activeSelf&&Time.unscaledTime<_refreshAt)return;_refreshAt=Time.unscaledTime+.16f;Refresh(zoom);_root.gameObject.SetActive(true);}
        void Refresh(float zoom){
            // Visible half-extents plus a 6-unit margin. Example: zoom 40 and aspect 1.6 give
            // halfWidth 70 and halfHeight 46.
            Vector2 camera=_camera.transform.position;float halfWidth=zoom*_camera.aspect+6,halfHeight=zoom+6;
            _nearby.Clear();
            foreach(int id in _state.Development.BuiltProvinceIds()){
                if(!_state.Map.TryProvinceAnchor(id,out Vector2 point))continue;Vector2 delta=point-camera;
                if(Mathf.Abs(delta.x)>halfWidth||Mathf.Abs(delta.y)>halfHeight)continue;
                _nearby.Add((id,point,delta.sqrMagnitude));
            }
            // The nearest provinces come first, so the cap drops the farthest.
            _nearby.Sort((a,b)=>a.Item3.CompareTo(b.Item3));_visible.Clear();
            // Example: zoom 40 gives 0.44, while zoom 74 would give 0.81 and is clamped to 0.55.
            float scale=Mathf.Clamp(zoom*.011f,.085f,.55f);
            foreach((int id,Vector2 point,_) in _nearby){
                var province=_state.Map.GetProvinceById(id);string culture=BuildingModels.CultureSet(province);int occupied=0;
                foreach(var kind in BuildingOrder){int level=_state.Development.Level(province,kind);if(level==0)continue;
                    var model=BuildingModels.Province(kind,level,culture);if(model==null)continue;bool can=kind==BuildingId.Harbor||kind==BuildingId.Shipyard||kind==BuildingId.CoastalWorks;
                    int slot=-1;float best=float.PositiveInfinity;
                    // A slot counts only if its point still lies inside this province. Coastal
                    // kinds pick the in-province slot nearest water, and take the first valid slot
                    // when none is within reach.
                    for(int i=0;i<Offsets.Length;i++) if((occupied&(1<<i))==0){var sample=point+Offsets[i]*(scale/.55f);var owner=_state.Map.ProvinceAtWorld(sample.x,sample.y);if(owner==null||owner.Id!=province.Id)continue;
                        if(!can){slot=i;break;}float shore=ShoreDistance(sample);if(slot<0||shore<best){slot=i;best=shore;}}
                    if(slot<0)break;
                    occupied|=1<<slot;Place(province.Id,kind,model,point+Offsets[slot]*(scale/.55f),scale);
                    if(_visible.Count>=ModelLimit)break;
                }
                if(_visible.Count>=ModelLimit)break;
            }
            // Close in, owned provinces with no buildings and no garrison show a small settlement model sized by city tier.
            if(zoom<=42f&&_visible.Count<ModelLimit)foreach(int id in _state.Player.OwnedProvinceIds){
                if(!_state.Map.TryProvinceAnchor(id,out var point))continue;Vector2 delta=point-camera;
                if(Mathf.Abs(delta.x)>halfWidth||Mathf.Abs(delta.y)>halfHeight)continue;
                var province=_state.Map.GetProvinceById(id);
                if(_state.Development.UsedSlots(province)>0||_state.Armies.Garrison(id)>0)continue;
                int tier=_state.Civilians.CityTier(province);
                var model=BuildingModels.Battlefield(tier>=3?"Bld_Longhouse":tier==2?"Bld_CottageB":"Bld_CottageA");
                // Key -1 keeps settlements apart from real building kinds. Tier 1 scales by 0.62
                // and tier 3 by 0.9.
                if(model==null)continue;Place(id,(BuildingId)(-1),model,point,scale*(.48f+.14f*tier));
                if(_visible.Count>=ModelLimit)break;
            }
            _retired.Clear();foreach(var item in _models) if(!_visible.Contains(item.Key))_retired.Add(item.Key);
            // Deactivating first hides the model at once, because Destroy only takes effect later
            // in the frame.
            foreach(var key in _retired){_models[key].instance.SetActive(false);Destroy(_models[key].instance);_models.Remove(key);}
        }
        /// <summary>
        /// Probes the four axis directions at 1 to 6 world units and returns the first distance
        /// that reaches water. Points outside any province count as water.
        /// </summary>
        float ShoreDistance(Vector2 point){for(int step=1;step<=6;step++) if(IsWater(point.x+step,point.y)||IsWater(point.x-step,point.y)||IsWater(point.x,point.y+step)||IsWater(point.x,point.y-step))return step;return float.PositiveInfinity;}
        bool IsWater(float x,float y){Province at=_state.Map.ProvinceAtWorld(x,y);return at==null||at.IsSea;}
        void Place(int province,BuildingId id,GameObject prefab,Vector2 point,float scale){
            var key=(province,id);_visible.Add(key);
            Vector3 position=new Vector3(point.x,point.y,(_relief!=null?_relief.SurfaceZ(point):0)-.08f);
            // With the same prefab the instance is only moved and rescaled. A changed prefab, such
            // as after a level or culture change, replaces the instance.
            if(_models.TryGetValue(key,out var record)&&record.prefab==prefab){record.instance.transform.localPosition=position;record.instance.transform.localScale=prefab.transform.localScale*scale;return;}
            if(record.instance!=null){record.instance.SetActive(false);Destroy(record.instance);}
            var instance=BuildingModels.Place(prefab,_root,position,Tilt,scale);_models[key]=(prefab,instance);
        }
        /// <summary>
        /// The root is not parented to the camera, so it must be hidden and destroyed here
        /// explicitly.
        /// </summary>
        void OnDisable(){if(_root!=null)_root.gameObject.SetActive(false);} void OnDestroy(){if(_root!=null)Destroy(_root.gameObject);} }
}
