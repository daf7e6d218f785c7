/*
 * Builds the ammunition variants once the game's prefabs are available, and wires their crafting
 * recipes once the item database is filled. For each base bolt or arrow, a projectile prefab is
 * cloned and reshaped. It gets trail, marker and model decoration, is recorded in one of four
 * per-kind sets, and is paired with a cloned ammo item that points at it. Recipes are derived from
 * the base ammo's own recipe, reused by name when built again, and their amounts can be rewritten
 * in place from settings. KindOf reads the sets back to tell which variant a piece of ammo fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace AmmoVariants;
internal static class Items
{
  internal const string WorkbenchPiece = "piece_workbench";
  internal const string BlackForgePiece = "blackforge";
  internal const string EitrItem = "Eitr";
  internal const string FlintItem = "Flint";
  internal const string SulfurItem = "SulfurStone";
  internal const string CoalItem = "Coal";
  internal const string SurtlingCoreItem = "SurtlingCore";
  internal const string GuckItem = "Guck";
  internal const string BlackMetalItem = "BlackMetal";
  private const float ScatterTrailWidth = 0.044f;
  private const float ScatterTrailSeconds = 1f;
  private const float PiercingTrailWidth = 0.044f;
  private const float PiercingTrailSeconds = 1f;
  private const float EnergyTrailWidth = 0.055f;
  private const float EnergyTrailSeconds = 2f;
  private const float EnergyTrailOpacity = 0.85f;
  private const float MarkerSize = 0.04f;
  private const float MarkerOpacity = 0.4f;
  /// <summary>
  /// Prefab names of the base ammo. Every entry in BoltBases and ArrowBases gets a Scatter and a
  /// Piercing variant, while EnergyBases and ExplosiveBases each add one more variant per entry;
  /// LogRegistered derives its expected total from these lengths.
  /// </summary>
  internal static readonly string[] BoltBases = ["BoltBone","BoltIron","BoltBlackmetal","BoltCarapace","BoltCharred","BoltBloodGold"];
  internal static readonly string[] ArrowBases = ["ArrowWood","ArrowBronze","ArrowIron","ArrowFlint","ArrowObsidian","ArrowCarapace","ArrowCharred","ArrowSilver","ArrowNeedle","ArrowFrost","ArrowFire","ArrowPoison","ArrowBloodGold"];
  internal static readonly string[] EnergyBases = ["BoltCarapace","ArrowCarapace","BoltBloodGold","ArrowBloodGold"];
  internal static readonly string[] ExplosiveBases = ["ArrowCharred","BoltCharred","ArrowFire","BoltBone","ArrowNeedle","BoltBlackmetal"];
  /// <summary>
  /// Hold the registered projectile prefabs by reference. A variant is recognised only by which set
  /// holds the exact prefab its ammo fires, not by name.
  /// </summary>
  internal static readonly HashSet<GameObject> ScatterProjectiles = [];
  internal static readonly HashSet<GameObject> PiercingProjectiles = [];
  internal static readonly HashSet<GameObject> EnergyProjectiles = [];
  internal static readonly HashSet<GameObject> ExplosiveProjectiles = [];
  private static readonly Color GoldStart = new(1f,0.82f,0.35f,1f);
  private static readonly Color GoldEnd = new(1f,0.50f,0.10f,0f);
  private static readonly Color DotGreen = new(1f,0.82f,0.35f,1f);
  private static readonly Color DotRed = new(1f,0.15f,0.15f,1f);
  private static readonly Color DotBlue = new(0.2f,0.5f,1f,1f);
  private static readonly Color ScatterTrailStart = new(1f,0.15f,0.15f,0.85f);
  /// <summary>
  /// Names of the recipes handed to ItemManager, such as "Recipe_BoltIronScatter". The list blocks
  /// a second registration, lets LogRegistered look up the items, and limits RefreshRecipes to
  /// these recipes.
  /// </summary>
  internal static readonly List<string> Recipes = [];

  internal enum AmmoKind { None, Scatter, Piercing, Energy, Explosive }
  /// <summary>
  /// Sets are checked in order Scatter, Piercing, Energy, Explosive. Null ammo, null shared data or
  /// no projectile at any step yields None, as does a projectile found in no set.
  /// </summary>
  internal static AmmoKind KindOf(ItemDrop.ItemData ammo)
  {
    var projectile=ammo?.m_shared?.m_attack?.m_attackProjectile;
    if(projectile==null)return AmmoKind.None;
    if(ScatterProjectiles.Contains(projectile))return AmmoKind.Scatter;
    if(PiercingProjectiles.Contains(projectile))return AmmoKind.Piercing;
    if(EnergyProjectiles.Contains(projectile))return AmmoKind.Energy;
    return ExplosiveProjectiles.Contains(projectile)?AmmoKind.Explosive:AmmoKind.None;
  }

  internal static void Hook()
  {
    // Register unsubscribes itself on its first run, so the prefabs are built once. The two item
    // handlers run in the order they were added, so LogRegistered counts only after
    // RegisterRecipes has run.
    PrefabManager.OnVanillaPrefabsAvailable+=Register;
    ItemManager.OnItemsRegistered+=RegisterRecipes;
    ItemManager.OnItemsRegistered+=LogRegistered;
  }
  private static void LogRegistered()
  {
    if(ObjectDB.instance==null)return;
    // The item name is taken from the recipe name, so an item whose recipe never registered is not
    // counted here even if the item exists.
    int items=Recipes.Count(r=>ObjectDB.instance.GetItemPrefab(r.Replace("Recipe_",""))!=null);
    int recipes=Recipes.Count(r=>ObjectDB.instance.m_recipes.Any(x=>x!=null&&x.name==r));
    // two variants per base plus one energy variant per energy base plus one explosive per explosive base
    int expected=(BoltBases.Length+ArrowBases.Length)*2+EnergyBases.Length+ExplosiveBases.Length;
    // A projectile counts only if the network scene returns the very same prefab object for its
    // name. With 6 bolt bases, 13 arrow bases, 4 energy and 6 explosive bases, all three counts
    // should equal 19*2+4+6 = 48.
    int projectiles=ScatterProjectiles.Concat(PiercingProjectiles).Concat(EnergyProjectiles).Concat(ExplosiveProjectiles).Count(p=>ZNetScene.instance!=null&&ZNetScene.instance.GetPrefab(p.name)==p);
    if(Plugin.LogCounters.Value)Plugin.Log.LogInfo($"ammo registration expected {expected}, items {items}, recipes {recipes}, network projectiles {projectiles}");
    if(items!=expected||recipes!=expected||projectiles!=expected)Plugin.Log.LogError("ammo registration incomplete, check the item, recipe and projectile warnings above");
    // Lists every tracked recipe name that the object database no longer holds.
    foreach(string missing in Recipes.Where(r=>!ObjectDB.instance.m_recipes.Any(x=>x!=null&&x.name==r)))Plugin.Log.LogWarning($"recipe missing from object database: {missing}");
  }

  private static void Register()
  {
    PrefabManager.OnVanillaPrefabsAvailable-=Register;
    AmmoAssets.Load();
    AmmoAssets.RegisterReleaseSounds();
    foreach(var baseName in BoltBases.Concat(ArrowBases))
    {
      RegisterVariant(baseName,"Scatter");
      RegisterVariant(baseName,"Piercing");
    }
    foreach(var baseName in EnergyBases)RegisterEnergy(baseName);
    Explosive.RegisterBlasts();
    foreach(var baseName in ExplosiveBases)RegisterExplosive(baseName);
    AmmoBallistaTrail.Register();
  }

  private static void RegisterExplosive(string baseName)
  {
    string recipeAmmo=baseName+"Explosive";
    var base_=PrefabManager.Instance.GetPrefab(baseName);
    var vanilla=base_?.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
    if(vanilla==null){Plugin.Log.LogWarning($"missing vanilla ammo or projectile {baseName}, {recipeAmmo} not added");return;}
    // The tier decides whether the body is stretched here and which ingredient set the recipe
    // later uses.
    var tier=Explosive.Tiers[baseName];
    bool bolt=tier.Bolt;
    var projectile=PrefabManager.Instance.CreateClonedPrefab(recipeAmmo+"Projectile",vanilla);
    // Bolts get their mesh stretched along z by a factor of 1.2 before decoration.
    if(bolt)Lengthen(projectile,1.2f);
    Explosive.Decorate(projectile,tier);
    ExplosiveProjectiles.Add(projectile);
    // The length passed on is measured from the untouched vanilla prefab, so the stretching above
    // does not enter it.
    AmmoModels.Decorate(projectile,"Explosive",AmmoModels.BoundsOf(vanilla).size.z);
    projectile.AddComponent<AmmoFlight>();
    PrefabManager.Instance.AddPrefab(projectile);
    var ammo=PrefabManager.Instance.CreateClonedPrefab(recipeAmmo,base_);
    var shared=ammo.GetComponent<ItemDrop>().m_itemData.m_shared;
    // Pretty("BoltBlackmetal") gives "Bolt Blackmetal", so the item is named "Explosive Bolt
    // Blackmetal".
    shared.m_name="Explosive "+Pretty(baseName);
    shared.m_attack.m_attackProjectile=projectile;
    shared.m_icons=[AmmoAssets.Icon(recipeAmmo)];
    shared.m_description="Sticks where it hits and explodes. Safe for you, friends and tames.";
    AmmoModels.DropModel(ammo,projectile);
    // fixReference is passed as true for the cloned item. A failed registration is only logged,
    // and the projectile prefab stays added.
    if(!ItemManager.Instance.AddItem(new CustomItem(ammo,fixReference:true)))
      Plugin.Log.LogError($"could not register ammo item {recipeAmmo}");
  }

  private static void RegisterVariant(string baseName,string kind)
  {
    string recipeAmmo=baseName+kind;
    var base_=PrefabManager.Instance.GetPrefab(baseName);
    if(base_==null){Plugin.Log.LogWarning($"missing vanilla ammo {baseName}, {recipeAmmo} not added");return;}
    var vanilla=base_.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
    if(vanilla==null){Plugin.Log.LogWarning($"{baseName} has no projectile, {recipeAmmo} not added");return;}
    // The projectile prefab is named after the item with "Projectile" appended, for example
    // "ArrowWoodScatterProjectile". LogRegistered resolves it by that name in the network scene.
    var projectile=PrefabManager.Instance.CreateClonedPrefab(recipeAmmo+"Projectile",vanilla);
    var effects=projectile.AddComponent<AmmoNativeEffects>();
    // Only Scatter passes the configured pellet scale; Piercing prepares at scale 1.
    effects.Prepare(kind=="Scatter"?Plugin.ScatterPelletScale.Value:1f);

    if(kind=="Scatter")
    {
      ConfigureScatter(projectile);
      ScatterProjectiles.Add(projectile);
      // The trail uses the lifted version of the projectile's own colour at 0.6 alpha, while the
      // marker dot below uses the unlifted colour. Trails are added only if the setting is on when
      // the prefab is built.
      var tint=AmmoPalette.Lifted(AmmoPalette.ColorOf(projectile));
      tint.a=0.6f;
      if(AmmoTrailSettings.Scatter)AddTrail(projectile,tint,new Color(tint.r,tint.g,tint.b,0f),ScatterTrailWidth,ScatterTrailSeconds);
      AddDot(projectile,AmmoPalette.ColorOf(projectile),MarkerSize);
      projectile.AddComponent<AmmoScatterBody>();
    }
    else
    {
      var shot=projectile.GetComponent<Projectile>();
      // These two flags let a piercing shot carry on past terrain-free hits and stay after hitting
      // a moving target, instead of being removed at the first hit.
      shot.m_onlyStopOnTerrain=false;
      shot.m_stayAfterHitDynamic=true;
      PiercingProjectiles.Add(projectile);
      var tint=AmmoPalette.ColorOf(projectile);tint.a=0.455f;
      if(AmmoTrailSettings.Piercing)
      {
        AddTrail(projectile,tint,new Color(tint.r,tint.g,tint.b,0f),PiercingTrailWidth,PiercingTrailSeconds,glow:true);
        projectile.AddComponent<AmmoTrailLifetime>();
      }
      // The dot is added before Lengthen runs. Lengthen skips it by its "AmmoDot" name, so the
      // marker stays round.
      AddDot(projectile,AmmoPalette.ColorOf(projectile),MarkerSize);
      Lengthen(projectile,Plugin.PierceBodyLength.Value);
    }
    AmmoModels.Decorate(projectile,kind,AmmoModels.BoundsOf(vanilla).size.z);
    projectile.AddComponent<AmmoFlight>();
    PrefabManager.Instance.AddPrefab(projectile);

    var ammo=PrefabManager.Instance.CreateClonedPrefab(recipeAmmo,base_);
    var itemData=ammo.GetComponent<ItemDrop>();
    itemData.m_itemData.m_shared.m_name=kind+" "+Pretty(baseName);
    itemData.m_itemData.m_shared.m_attack.m_attackProjectile=projectile;
    itemData.m_itemData.m_shared.m_icons=[AmmoAssets.Icon(recipeAmmo)];
    // Bolt bases quote ScatterPellets and arrow bases quote ScatterBowPellets, chosen by the
    // "Bolt" name prefix. Piercing quotes the creature limit instead.
    itemData.m_itemData.m_shared.m_description=kind=="Scatter"
      ?(baseName.StartsWith("Bolt")?$"A spread of {Plugin.ScatterPellets.Value} small bolts.":$"A spread of {Plugin.ScatterBowPellets.Value} small arrows.")
      :$"Passes through up to {Plugin.PierceMaxCreatures.Value} creatures.";
    AmmoModels.DropModel(ammo,projectile);
    if(!ItemManager.Instance.AddItem(new CustomItem(ammo,fixReference:true)))
      Plugin.Log.LogError($"could not register ammo item {recipeAmmo}");
  }

  private static void RegisterEnergy(string baseName)
  {
    string recipeAmmo=baseName+"Energy";
    var base_=PrefabManager.Instance.GetPrefab(baseName);
    if(base_==null){Plugin.Log.LogWarning($"missing vanilla ammo {baseName}, {recipeAmmo} not added");return;}
    var shared=base_.GetComponent<ItemDrop>().m_itemData.m_shared;
    var vanilla=shared.m_attack.m_attackProjectile;
    if(vanilla==null){Plugin.Log.LogWarning($"{baseName} has no projectile, {recipeAmmo} not added");return;}
    var projectile=PrefabManager.Instance.CreateClonedPrefab(recipeAmmo+"Projectile",vanilla);
    var shot=projectile.GetComponent<Projectile>();
    projectile.AddComponent<AmmoNativeEffects>().Prepare(1f);
    // With no gravity the shot flies in a straight line from the bow.
    shot.m_gravity=0f;
    shot.m_stayAfterHitDynamic=true;
    EnergyProjectiles.Add(projectile);

    // Mesh renderers get new materials that keep each source texture but use the trail shader
    // tinted with the energy colour. Particle and trail renderers keep their looks.
    foreach(var renderer in projectile.GetComponentsInChildren<Renderer>(true))
      if(renderer is not ParticleSystemRenderer and not TrailRenderer)
        renderer.materials=[.. renderer.materials.Select(m=>Tinted(m,Plugin.EnergyColor.Value))];
    var tint=Plugin.EnergyColor.Value;tint.a=EnergyTrailOpacity;
    if(AmmoTrailSettings.Energy)
    {
      AddTrail(projectile,tint,new Color(tint.r,tint.g,tint.b,0f),EnergyTrailWidth,EnergyTrailSeconds,glow:true);
      projectile.AddComponent<AmmoTrailLifetime>().Energy=true;
    }
    AddDot(projectile,DotBlue,MarkerSize);
    {
      var visual=AmmoModels.BoundsOf(vanilla);
      AmmoModels.Decorate(projectile,"Energy",visual.size.z);
      projectile.AddComponent<AmmoFlight>();
    }
    PrefabManager.Instance.AddPrefab(projectile);

    var ammo=PrefabManager.Instance.CreateClonedPrefab(recipeAmmo,base_);
    var itemData=ammo.GetComponent<ItemDrop>().m_itemData.m_shared;
    itemData.m_name="Energy "+Pretty(baseName);
    // Pierce is read from the base item, not the clone. The new damage struct sets every other
    // type to zero, so only lightning and pierce remain. For example, base pierce 52 with shares
    // 0.5 and 0.5 gives 26 lightning and 26 pierce.
    float pierce=shared.m_damages.m_pierce;
    itemData.m_damages=new HitData.DamageTypes{m_lightning=pierce*Plugin.EnergyLightningShare.Value,
      m_pierce=pierce*Plugin.EnergyPierceShare.Value};
    itemData.m_attack.m_attackProjectile=projectile;
    itemData.m_icons=[AmmoAssets.Icon(recipeAmmo)];
    itemData.m_description="Flies straight through creatures and walls, weaker with distance.";
    AmmoModels.DropModel(ammo,projectile);
    if(!ItemManager.Instance.AddItem(new CustomItem(ammo,fixReference:true)))
      Plugin.Log.LogError($"could not register ammo item {recipeAmmo}");
  }

  /// <summary>
  /// Can run again on a database that already holds these recipes. Each builder then reuses the
  /// existing recipe by name and only updates it.
  /// </summary>
  private static void RegisterRecipes()
  {
    foreach(var baseName in BoltBases.Concat(ArrowBases))
      foreach(string kind in new[]{"Scatter","Piercing"})RegisterRecipe(baseName,kind);
    foreach(var baseName in EnergyBases)RegisterRecipe(baseName,"Energy");
    foreach(var baseName in ExplosiveBases)RegisterExplosiveRecipe(baseName);
  }

  private static void RegisterExplosiveRecipe(string baseName)
  {
    var db=ObjectDB.instance;
    if(db==null)return;
    string recipeAmmo=baseName+"Explosive";
    // Early wins over Plains. A tier that is neither uses the sulfur and coal set.
    bool early=Explosive.Tiers[baseName].Early;
    bool plains=Explosive.Tiers[baseName].Plains;
    // The base ammo's own recipe supplies the crafting station and the minimum station level.
    var recipe=FindRecipe(baseName);
    var item=db.GetItemPrefab(recipeAmmo)?.GetComponent<ItemDrop>();
    var base_=db.GetItemPrefab(baseName)?.GetComponent<ItemDrop>();
    // The order of these ingredients fixes their slots after the base ammo in slot 0.
    // RefreshRecipes writes amounts by those slot numbers, so reordering here breaks it. For
    // example, the early slots are core 1, coal 2 and guck 3.
    var additives=early
      ?new (string Item,int Amount)[]{(SurtlingCoreItem,Plugin.RecipeEarlyExplosiveCore.Value),(CoalItem,Plugin.RecipeEarlyExplosiveCoal.Value),(GuckItem,Plugin.RecipeEarlyExplosiveGuck.Value)}
      :plains
        ?new (string Item,int Amount)[]{(BlackMetalItem,Plugin.RecipePlainsExplosiveBlackMetal.Value),(SurtlingCoreItem,Plugin.RecipePlainsExplosiveCore.Value),(CoalItem,Plugin.RecipePlainsExplosiveCoal.Value)}
        :new (string Item,int Amount)[]{(SulfurItem,Plugin.RecipeExplosiveSulfur.Value),(CoalItem,Plugin.RecipeExplosiveCoal.Value)};
    var factors=additives.Select(p=>(Item:p.Item,Drop:db.GetItemPrefab(p.Item)?.GetComponent<ItemDrop>(),Amount:p.Amount)).ToArray();
    // Any missing part, or a base recipe with no station, stops the build. The log line reports
    // which lookups succeeded.
    if(item==null||base_==null||factors.Any(f=>f.Drop==null)||recipe==null||recipe.m_craftingStation==null)
    {Plugin.Log.LogError($"recipe {recipeAmmo} unavailable, item {item!=null}, base {base_!=null}, {string.Join(", ",factors.Select(f=>f.Item+" "+(f.Drop!=null)))}, original {recipe!=null}");return;}
    string recipeName="Recipe_"+recipeAmmo;
    var recipe_=db.m_recipes.FirstOrDefault(r=>r!=null&&r.name==recipeName);
    bool created=recipe_==null;
    // A fresh recipe is created only when none of this name is in the database; otherwise the
    // existing one is overwritten field by field.
    if(created)recipe_=ScriptableObject.CreateInstance<Recipe>();
    recipe_.name=recipeName;recipe_.m_item=item;recipe_.m_enabled=true;recipe_.m_craftingStation=recipe.m_craftingStation;
    recipe_.m_minStationLevel=recipe.m_minStationLevel;
    recipe_.m_amount=early?Plugin.RecipeEarlyExplosiveYield.Value:plains?Plugin.RecipePlainsExplosiveYield.Value:Plugin.RecipeExplosiveYield.Value;
    recipe_.m_resources=new[]
    {
      new Piece.Requirement{m_resItem=base_,m_amount=early?Plugin.RecipeEarlyExplosiveBase.Value:plains?Plugin.RecipePlainsExplosiveBase.Value:Plugin.RecipeExplosiveBase.Value},
    }.Concat(factors.Select(p=>new Piece.Requirement{m_resItem=p.Drop,m_amount=p.Amount})).ToArray();
    if(!Recipes.Contains(recipeName))
    {
      // The recipe is handed to ItemManager only once per name. On failure the method returns
      // before the recipe is added to the database list.
      if(!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe_,fixReference:false,fixRequirementReferences:false)))
      {Plugin.Log.LogError($"could not register ammo recipe {recipeName}");return;}
      Recipes.Add(recipeName);
    }
    // Only a newly created recipe is appended, so repeated runs add no duplicates to the database
    // list.
    if(created)db.m_recipes.Add(recipe_);
  }

  private static void RegisterRecipe(string baseName,string kind)
  {
    var db=ObjectDB.instance;
    if(db==null)return;
    string recipeAmmo=baseName+kind;
    string recipeName="Recipe_"+recipeAmmo;
    var recipe=FindRecipe(baseName);
    var item=db.GetItemPrefab(recipeAmmo)?.GetComponent<ItemDrop>();
    var itemBase=db.GetItemPrefab(baseName)?.GetComponent<ItemDrop>();
    bool energy=kind=="Energy";
    // Energy always costs Eitr at the black forge. Scatter and Piercing read the material per base
    // from settings, such as RecipeValue("BoltIron","PiercingMaterial"), and use the base recipe's
    // station.
    string material=energy?EitrItem:Plugin.RecipeValue<string>(baseName,kind+"Material");
    var extra=db.GetItemPrefab(material)?.GetComponent<ItemDrop>();
    var station=energy?PrefabManager.Instance.GetPrefab(BlackForgePiece)?.GetComponent<CraftingStation>():recipe?.m_craftingStation;
    if(item==null||itemBase==null||extra==null||recipe==null||station==null)
    {Plugin.Log.LogError($"recipe {recipeAmmo} unavailable, item {item!=null}, base {itemBase!=null}, material {material} {extra!=null}, original {recipe!=null}, station {station!=null}");return;}
    var recipe_=db.m_recipes.FirstOrDefault(r=>r!=null&&r.name==recipeName);
    bool created=recipe_==null;
    if(created)recipe_=ScriptableObject.CreateInstance<Recipe>();
    recipe_.name=recipeName;recipe_.m_item=item;recipe_.m_enabled=true;recipe_.m_craftingStation=station;
    recipe_.m_minStationLevel=recipe.m_minStationLevel;recipe_.m_amount=energy?Plugin.RecipeEnergyYield.Value:kind=="Scatter"?Plugin.RecipeScatterYield.Value:Plugin.RecipePierceYield.Value;
    // Slot order differs by kind. For Energy, slot 0 is Eitr and slot 1 is the base ammo;
    // otherwise slot 0 is the base ammo and slot 1 is the material. RecipeScatterBase sets the
    // base amount for both Scatter and Piercing, and RefreshRecipes relies on this layout.
    recipe_.m_resources=
    [
      new Piece.Requirement{m_resItem=energy?extra:itemBase,m_amount=energy?Plugin.RecipeEnergyEitr.Value:Plugin.RecipeScatterBase.Value},
      new Piece.Requirement{m_resItem=energy?itemBase:extra,m_amount=energy?Plugin.RecipeEnergyBase.Value:Plugin.RecipeValue<int>(baseName,kind+"Amount")},
    ];
    if(!Recipes.Contains(recipeName))
    {
      if(!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe_,fixReference:false,fixRequirementReferences:false)))
      {Plugin.Log.LogError($"could not register ammo recipe {recipeName}");return;}
      Recipes.Add(recipeName);
    }
    if(created)db.m_recipes.Add(recipe_);
  }

  /// <summary>
  /// Only direct children are scaled, both in offset and size. A scale of 0.5 halves each child's
  /// distance from the root and its size.
  /// </summary>
  private static void ConfigureScatter(GameObject projectile)
  {
    foreach(Transform child in projectile.transform)
    {
      child.localPosition*=Plugin.ScatterPelletScale.Value;
      child.localScale*=Plugin.ScatterPelletScale.Value;
    }
    // With the LOD group switched off, Unity no longer picks one level by distance. Every level's
    // renderers are switched on, so all of them draw.
    foreach(var group in projectile.GetComponentsInChildren<LODGroup>(true))
    {
      group.enabled=false;
      foreach(var level in group.GetLODs())
        foreach(var renderer in level.renderers)
          if(renderer!=null)renderer.enabled=true;
    }
  }

  private static void AddTrail(GameObject owner,Color start,Color end,float width,float seconds,bool glow=false)
  {
    // The trail sits on a child object and keeps its local pose, so it follows the projectile.
    var trailHost=new GameObject("AmmoTrail");trailHost.transform.SetParent(owner.transform,false);
    var trail=trailHost.AddComponent<TrailRenderer>();
    trail.time=seconds;trail.startWidth=width;trail.endWidth=0f;trail.startColor=start;trail.endColor=end;
    if(glow)
    {
      // The glow gradient has three keys, with the middle key at 70% of the start alpha. The trail
      // starts switched off and not emitting, so nothing is drawn until it is enabled.
      var middle=start;middle.a*=0.7f;
      trail.colorGradient=AmmoVisuals.Gradient(start,middle,end);trail.sharedMaterial=AmmoVisuals.TrailMaterial();
      trail.emitting=false;trail.enabled=false;trail.minVertexDistance=0.02f;trail.alignment=LineAlignment.View;
      trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;trail.receiveShadows=false;
      return;
    }
    trail.material=new(AmmoAssets.TrailShader){color=Color.white};
    // The plain trail tapers to half its width instead of zero. It keeps the start colour
    // throughout, holds the start alpha until 70% of its length and then fades to the end alpha.
    trail.endWidth=width*0.5f;
    trail.colorGradient=new(){colorKeys=[new(start,0f),new(start,1f)],alphaKeys=[new(start.a,0f),new(start.a,0.7f),new(end.a,1f)]};
  }

  private static void AddDot(GameObject owner,Color color,float size)
  {
    // A unit sphere primitive has diameter 1, so a size of 0.04 gives a dot 4 cm across. It sits
    // 0.3 units behind the projectile origin on local z.
    var marker=GameObject.CreatePrimitive(PrimitiveType.Sphere);
    marker.name="AmmoDot";
    marker.transform.SetParent(owner.transform,false);
    marker.transform.localPosition=new Vector3(0f,0f,-0.3f);
    marker.transform.localScale=Vector3.one*size;
    // The primitive's collider is destroyed immediately so the marker adds nothing the projectile
    // can hit.
    UnityEngine.Object.DestroyImmediate(marker.GetComponent<Collider>());
    var renderer=marker.GetComponent<Renderer>();
    renderer.material=new(AmmoAssets.TrailShader);
    color.a=MarkerOpacity;
    renderer.material.color=color;
  }

  private static Material Tinted(Material source,Color tint)
  {
    if(source==null)return null;
    return new(AmmoAssets.TrailShader){mainTexture=source.mainTexture,color=tint};
  }

  /// <summary>
  /// Returns the first recipe whose result prefab is named baseName. It is null without an object
  /// database or when no such recipe exists.
  /// </summary>
  internal static Recipe FindRecipe(string baseName)=>
    ObjectDB.instance?.m_recipes.FirstOrDefault(r=>r!=null&&r.m_item!=null&&r.m_item.gameObject.name==baseName);

  /// <summary>
  /// Rewrites the amounts and materials of recipes that are already registered, in place, from the
  /// current settings. The slot numbers it writes follow the layouts built in RegisterRecipe and
  /// RegisterExplosiveRecipe.
  /// </summary>
  internal static void RefreshRecipes()
  {
    if(ObjectDB.instance==null||Recipes.Count==0)return;
    foreach(var recipe in ObjectDB.instance.m_recipes)
    {
      if(recipe==null||!Recipes.Contains(recipe.name))continue;
      string name=recipe.name,id=name.Substring("Recipe_".Length);
      if(id.EndsWith("Explosive"))
      {
        // For "Recipe_ArrowFireExplosive", the id is "ArrowFireExplosive" and the tier key is
        // "ArrowFire".
        var tier=Explosive.Tiers[id.Substring(0,id.Length-"Explosive".Length)];
        if(tier.Early)
        {
          recipe.m_amount=Plugin.RecipeEarlyExplosiveYield.Value;
          recipe.m_resources[0].m_amount=Plugin.RecipeEarlyExplosiveBase.Value;
          recipe.m_resources[1].m_amount=Plugin.RecipeEarlyExplosiveCore.Value;
          recipe.m_resources[2].m_amount=Plugin.RecipeEarlyExplosiveCoal.Value;
          recipe.m_resources[3].m_amount=Plugin.RecipeEarlyExplosiveGuck.Value;
        }
        else if(tier.Plains)
        {
          recipe.m_amount=Plugin.RecipePlainsExplosiveYield.Value;
          recipe.m_resources[0].m_amount=Plugin.RecipePlainsExplosiveBase.Value;
          recipe.m_resources[1].m_amount=Plugin.RecipePlainsExplosiveBlackMetal.Value;
          recipe.m_resources[2].m_amount=Plugin.RecipePlainsExplosiveCore.Value;
          recipe.m_resources[3].m_amount=Plugin.RecipePlainsExplosiveCoal.Value;
        }
        else
        {
          recipe.m_amount=Plugin.RecipeExplosiveYield.Value;
          recipe.m_resources[0].m_amount=Plugin.RecipeExplosiveBase.Value;
          recipe.m_resources[1].m_amount=Plugin.RecipeExplosiveSulfur.Value;
          recipe.m_resources[2].m_amount=Plugin.RecipeExplosiveCoal.Value;
        }
        continue;
      }
      // Energy and Scatter are told apart by suffix, and any other tracked id is treated as
      // Piercing. "BoltIronPiercing" gives type "Piercing" and ammo "BoltIron".
      bool energy=id.EndsWith("Energy"),scatter=id.EndsWith("Scatter");string type=energy?"Energy":scatter?"Scatter":"Piercing";
      var ammo=id.Substring(0,id.Length-type.Length);
      recipe.m_amount=energy?Plugin.RecipeEnergyYield.Value:scatter?Plugin.RecipeScatterYield.Value:Plugin.RecipePierceYield.Value;
      if(energy)
      {
        recipe.m_resources[0].m_amount=Plugin.RecipeEnergyEitr.Value;
        recipe.m_resources[1].m_amount=Plugin.RecipeEnergyBase.Value;
        continue;
      }
      recipe.m_resources[0].m_amount=Plugin.RecipeScatterBase.Value;
      var resource=ObjectDB.instance.GetItemPrefab(Plugin.RecipeValue<string>(ammo,type+"Material"));
      // By this point slot 0 has been updated. An unknown material leaves slot 1's item and amount
      // as they were.
      if(resource==null){Plugin.Log.LogWarning("invalid recipe material for "+name);continue;}
      recipe.m_resources[1].m_resItem=resource.GetComponent<ItemDrop>();
      recipe.m_resources[1].m_amount=Plugin.RecipeValue<int>(ammo,type+"Amount");
    }
  }

  private static void Lengthen(GameObject owner,float factor)
  {
    // The filter array is collected before the loop, so meshes added for non-readable bodies are
    // not visited again. The marker dot is skipped by name.
    foreach(var filter in owner.GetComponentsInChildren<MeshFilter>(true))
    {
      if(filter.sharedMesh==null||filter.gameObject.name=="AmmoDot")continue;
      // Vertices of a non-readable mesh cannot be read, so the mesh is stretched by a transform
      // instead. A pivot is placed at the mesh's bounds centre, and a copy of the renderer sits
      // under it at the original pose relative to the owner. The original renderer is hidden and
      // its mesh cleared, and the pivot is scaled by the factor on z.
      if(!filter.sharedMesh.isReadable)
      {
        var renderer=filter.GetComponent<MeshRenderer>();if(renderer==null)continue;
        var oldMesh=filter.sharedMesh;
        // The product maps the mesh's own space into the owner's local space. Its translation
        // column is the mesh origin there.
        var localScale=owner.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
        var body=new GameObject("AmmoBodyLength");body.transform.SetParent(owner.transform,false);
        body.transform.localPosition=localScale.MultiplyPoint3x4(oldMesh.bounds.center);
        var visual=new GameObject(filter.name);visual.transform.SetParent(body.transform,false);
        // Subtracting the pivot's position puts the copy exactly where the original mesh was
        // before the pivot is scaled.
        visual.transform.localPosition=new Vector3(localScale.m03,localScale.m13,localScale.m23)-body.transform.localPosition;
        visual.transform.localRotation=localScale.rotation;visual.transform.localScale=localScale.lossyScale;
        visual.AddComponent<MeshFilter>().sharedMesh=oldMesh;
        var shown=visual.AddComponent<MeshRenderer>();shown.sharedMaterials=renderer.sharedMaterials;
        shown.shadowCastingMode=renderer.shadowCastingMode;shown.receiveShadows=renderer.receiveShadows;
        filter.sharedMesh=null;renderer.enabled=false;body.transform.localScale=new Vector3(1f,1f,factor);
        if(Plugin.LogCounters.Value)Plugin.Log.LogInfo($"stretched non-readable ammo visual {owner.name}, collider transforms retained");
        continue;
      }
      // The mesh is copied first, so other prefabs that share the asset are not changed.
      var mesh=UnityEngine.Object.Instantiate(filter.sharedMesh);
      var vertices=mesh.vertices;
      var m=owner.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
      var inverse=m.inverse;
      var center=m.MultiplyPoint3x4(mesh.bounds.center);
      for(int i=0;i<vertices.Length;i++)
      {
        var point=m.MultiplyPoint3x4(vertices[i]);
        // Each vertex is moved away from the bounds centre along the owner's z. With centre z 0.2,
        // vertex z 0.5 and factor 1.2, the new z is 0.2 + 0.3 × 1.2 = 0.56 before it is mapped
        // back to mesh space.
        point.z=center.z+(point.z-center.z)*factor;
        vertices[i]=inverse.MultiplyPoint3x4(point);
      }
      mesh.vertices=vertices;mesh.RecalculateBounds();mesh.RecalculateNormals();
      filter.sharedMesh=mesh;
    }
  }
  private static string Pretty(string baseName)
  {
    var name=new StringBuilder();
    // Inserts a space before every capital letter except the first, so "ArrowBloodGold" becomes
    // "Arrow Blood Gold".
    for(int i=0;i<baseName.Length;i++){if(i>0&&char.IsUpper(baseName[i]))name.Append(' ');name.Append(baseName[i]);}
    return name.ToString();
  }
}
