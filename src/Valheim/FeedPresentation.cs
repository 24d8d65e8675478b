/*
 * Loads optional PNG icons from an Assets/icons folder beside the plugin DLL. It also swaps item
 * or piece visuals for an asset-bundle prefab, or for a procedurally built sack made of three
 * meshes. Textures and sprites created at runtime are kept in a static list. Apply, LoadIconOrNull
 * and DecorateFeedBin catch every exception and log a warning. The bundle file is looked for only
 * on the first model request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Entities;
using UnityEngine;

namespace Tallavia.FishFarming.Valheim;

internal static class FeedPresentation
{
    /// <summary>
    /// Holds a reference to each texture and sprite created here; nothing in this class removes
    /// them.
    /// </summary>
    private static readonly List<UnityEngine.Object> retainedAssets = new();
    private static AssetBundle? visualBundle;
    /// <summary>
    /// Set before the load attempt, so a missing bundle file is not looked up again.
    /// </summary>
    private static bool attemptedBundle;

    /// <summary>
    /// The icon and model steps are independent, so a missing PNG still lets the model be replaced.
    /// </summary>
    public static void Apply(CustomItem item,string pluginDllPath,string assetName,Color tint)
    {
        try
        {
            string directory=Path.Combine(Path.GetDirectoryName(pluginDllPath)!,"Assets");
            string iconPath=Path.Combine(directory,"icons",assetName+".png");
            if(File.Exists(iconPath))
            {
                // 2×2 is a placeholder size; LoadImage resizes the texture to the decoded image.
                var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
                if(ImageConversion.LoadImage(texture,File.ReadAllBytes(iconPath)))
                {
                    texture.name="tallavia_ff_"+assetName+"_icon";
                    texture.wrapMode=TextureWrapMode.Clamp;
                    texture.filterMode=FilterMode.Bilinear;
                    // Covers the whole texture with a centred pivot at 100 pixels per world unit.
                    var sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100f);
                    sprite.name=texture.name+"_sprite";
                    // Replaces any existing icons with this single sprite.
                    item.ItemDrop.m_itemData.m_shared.m_icons=new[]{sprite};
                    retainedAssets.Add(texture);
                    retainedAssets.Add(sprite);
                }
                else UnityEngine.Object.Destroy(texture);
            }
            // Sacks also receive a procedural model. Guide displays keep the flat inventory icon
            // and are not concealed with the sack mesh.
            if(assetName=="pondkeepers_guide")return;
            // The model is attached under a child named "model" when the prefab has one, otherwise
            // under the prefab root.
            var root=item.ItemPrefab.transform.Find("model")??item.ItemPrefab.transform;
            var renderers=root.GetComponentsInChildren<Renderer>(true);
            // The first renderer's material, which may be on an inactive object, is copied later
            // so the new mesh uses the game's shader.
            var source=renderers.Length==0?null:renderers[0].sharedMaterial;
            // A bundle prefab named assetName + "_model" takes precedence over the procedural
            // sack.
            var model=GetBundleVisual(directory,assetName)??CreateSackModel(assetName,tint,source);
            if(model==null)return;
            // Original renderers, inactive ones included, are hidden only once a replacement
            // exists.
            foreach(var r in renderers)r.enabled=false;
            // Parenting without keeping world position, then zeroing the pose, aligns the model
            // with the root.
            model.transform.SetParent(root,false);
            model.transform.localPosition=Vector3.zero;model.transform.localRotation=Quaternion.identity;
        }
        catch(Exception ex){UnityEngine.Debug.LogWarning("LanvaZa visuals failed (vanilla fallback): "+ex);}
    }

    /// <summary>Loads an optional texture without mutating item data or prefab topology.</summary>
    public static Sprite? LoadIconOrNull(string pluginDllPath,string assetName)
    {
        try
        {
            string path=Path.Combine(Path.GetDirectoryName(pluginDllPath)!,"Assets","icons",assetName+".png");
            if(!File.Exists(path))return null;
            var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
            // A failed decode destroys the texture and returns null without touching any item.
            if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(path))){UnityEngine.Object.Destroy(texture);return null;}
            // Same loading as in Apply but with a different name suffix; the caller decides where
            // the sprite goes.
            texture.name="tallavia_ff_"+assetName+"_texture";
            texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;
            var sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100f);
            retainedAssets.Add(texture);retainedAssets.Add(sprite);return sprite;
        }
        catch(Exception ex){UnityEngine.Debug.LogWarning("TALLAVIA optional piece icon unavailable: "+ex.Message);return null;}
    }

    /// <summary>
    /// Adds a visual-only sack model as a child of the Feed Bin prefab.
    /// </summary>
    public static void DecorateFeedBin(GameObject? piecePrefab)
    {
        if(piecePrefab==null)return;
        try
        {
            var renderers=piecePrefab.GetComponentsInChildren<Renderer>(true);
            var source=renderers.Length==0?null:renderers[0].sharedMaterial;
            // Unlike Apply, this adds the sack alongside the existing renderers instead of hiding
            // them.
            var sack=CreateSackModel("feed_bin_display",new Color(.54f,.36f,.21f),source);
            sack.name="TALLAVIA_FeedBin_VisualOnly";
            sack.transform.SetParent(piecePrefab.transform,false);
            // Raised above the piece origin, shrunk to 72% and tilted.
            sack.transform.localPosition=new Vector3(0,.48f,0);
            sack.transform.localScale=Vector3.one*.72f;
            sack.transform.localRotation=Quaternion.Euler(0,25,-8);
        }
        catch(Exception ex){UnityEngine.Debug.LogWarning("TALLAVIA Feed Bin decoration skipped: "+ex.Message);}
    }

    private static GameObject? GetBundleVisual(string directory,string name)
    {
        if(!attemptedBundle)
        {
            attemptedBundle=true;
            string path=Path.Combine(directory,"tallavia_fishfarming_assets");
            if(File.Exists(path))visualBundle=AssetBundle.LoadFromFile(path);
        }
        if(visualBundle==null)return null;
        var prefab=visualBundle.LoadAsset<GameObject>(name+"_model");
        // Instantiates a copy so the bundle's own prefab is never reparented into an item.
        return prefab==null?null:UnityEngine.Object.Instantiate(prefab);
    }

    private static GameObject CreateSackModel(string name,Color tint,Material? vanillaMaterial)
    {
        var root=new GameObject("TALLAVIA_"+name+"_visual");
        // Heights and radii pair by index into seven rings from bottom to top, which gives the
        // sack's profile; both arrays must have the same length.
        var ys=new[]{-.21f,-.18f,-.10f,.04f,.14f,.23f,.26f};
        var rs=new[]{.10f,.17f,.19f,.18f,.15f,.12f,.15f};
        AttachMesh(root,"woven_sack",RingMesh(ys,rs,14),tint,vanillaMaterial);
        // A thin torus around the neck forms the rope, and a smaller, thicker one higher up forms
        // the seed surface.
        AttachMesh(root,"rope_collar",TorusMesh(.135f,.018f,.205f,20,5),new Color(.73f,.57f,.31f),vanillaMaterial);
        AttachMesh(root,"seed_surface",TorusMesh(.085f,.07f,.245f,14,4),new Color(.36f,.25f,.12f),vanillaMaterial);
        return root;
    }

    private static void AttachMesh(GameObject parent,string name,Mesh mesh,Color tint,Material? vanillaMaterial)
    {
        var go=new GameObject(name);go.transform.SetParent(parent.transform,false);
        go.AddComponent<MeshFilter>().sharedMesh=mesh;
        var renderer=go.AddComponent<MeshRenderer>();
        var fallback=Shader.Find("Standard")??Shader.Find("Diffuse");
        // Without a source material or a fallback shader, the renderer is left without a material.
        if(fallback==null&&vanillaMaterial==null)return;
        // Copying the material lets the tint apply without changing the shared vanilla material.
        var material=vanillaMaterial!=null?new Material(vanillaMaterial):new Material(fallback);
        if(material.HasProperty("_Color"))material.color=tint;
        renderer.sharedMaterial=material;
    }

    /// <summary>
    /// Lathes a profile: one ring of vertices per height, joined by two triangles per side between
    /// neighbouring rings, with open ends. The sack's 7 rings × 14 sides give 98 vertices and 6 ×
    /// 14 × 6 = 504 indices.
    /// </summary>
    private static Mesh RingMesh(float[] y,float[] radius,int sides)
    {
        int rings=y.Length;
        var vertices=new Vector3[rings*sides];
        var uv=new Vector2[vertices.Length];
        var tris=new int[(rings-1)*sides*6];
        for(int r=0;r<rings;r++)for(int s=0;s<sides;s++)
        {
            float angle=s*Mathf.PI*2f/sides;
            int i=r*sides+s;
            // Up to ±3.5% radial wobble, varying by side and ring, so the surface is uneven.
            float bulge=1f+0.035f*Mathf.Sin(s*2.3f+r*.8f);
            vertices[i]=new Vector3(Mathf.Cos(angle)*radius[r]*bulge,y[r],Mathf.Sin(angle)*radius[r]*bulge);
            uv[i]=new Vector2(s/(float)sides,r/(float)(rings-1));
        }
        int t=0;
        for(int r=0;r<rings-1;r++)for(int s=0;s<sides;s++)
        {
            // The modulo joins the last side back to the first so each ring closes.
            int a=r*sides+s,b=r*sides+((s+1)%sides),c=(r+1)*sides+s,d=(r+1)*sides+((s+1)%sides);
            tris[t++]=a;tris[t++]=c;tris[t++]=b;tris[t++]=b;tris[t++]=c;tris[t++]=d;
        }
        var mesh=new Mesh{name="TALLAVIA hand-shaped sack",vertices=vertices,uv=uv,triangles=tris};
        mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
    }

    /// <summary>
    /// Sweeps a circle of radius minor around a ring of radius major at height y, and both
    /// directions wrap with modulo. The rope collar's 20 × 5 grid gives 100 vertices and 600
    /// indices.
    /// </summary>
    private static Mesh TorusMesh(float major,float minor,float y,int sectors,int tube)
    {
        var verts=new Vector3[sectors*tube];var uv=new Vector2[verts.Length];var tris=new int[sectors*tube*6];
        for(int i=0;i<sectors;i++)for(int j=0;j<tube;j++)
        {
            float u=i*Mathf.PI*2f/sectors,v=j*Mathf.PI*2f/tube;
            // Distance from the vertical axis for this point on the tube.
            float rr=major+minor*Mathf.Cos(v);
            int idx=i*tube+j;
            verts[idx]=new Vector3(rr*Mathf.Cos(u),y+minor*Mathf.Sin(v),rr*Mathf.Sin(u));
            uv[idx]=new Vector2(i/(float)sectors,j/(float)tube);
        }
        int t=0;
        for(int i=0;i<sectors;i++)for(int j=0;j<tube;j++)
        {
            int a=i*tube+j,b=((i+1)%sectors)*tube+j,c=i*tube+((j+1)%tube),d=((i+1)%sectors)*tube+((j+1)%tube);
            tris[t++]=a;tris[t++]=b;tris[t++]=c;tris[t++]=c;tris[t++]=b;tris[t++]=d;
        }
        var mesh=new Mesh{name="TALLAVIA woven collar",vertices=verts,triangles=tris,uv=uv};
        mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
    }
}
