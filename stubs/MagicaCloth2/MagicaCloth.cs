// Plain stand-in of MagicaCloth2 for building and running TortaVel here, not its code.
// Only the cloth component's settings data that TortaVel's MagicaClothCompatibilityService reaches
// by reflection; there is no cloth simulation here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public enum ClothType { BoneCloth, MeshCloth }

    public enum PaintMode { Manual }

    /// <summary>A cloth component; its settings live in SerializeData and GetSerializeData2().</summary>
    public class MagicaCloth : MonoBehaviour
    {
        [SerializeField]
        private ClothSerializeData serializeData = new ClothSerializeData();
        [SerializeField]
        private ClothSerializeData2 serializeData2 = new ClothSerializeData2();

        public ClothSerializeData SerializeData => serializeData;

        public ClothSerializeData2 GetSerializeData2() => serializeData2;
    }

    /// <summary>The cloth's main settings.</summary>
    [Serializable]
    public class ClothSerializeData
    {
        public ClothType clothType = ClothType.BoneCloth;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public PaintMode paintMode = PaintMode.Manual;
        public List<Texture> paintMaps = new List<Texture>();
        public List<Transform> rootBones = new List<Transform>();
        public ColliderCollisionConstraintData colliderCollisionConstraint = new ColliderCollisionConstraintData();
        public SelfCollisionConstraintData selfCollisionConstraint = new SelfCollisionConstraintData();

        /// <summary>Takes over every setting of sdata; the lists become this object's own copies.</summary>
        public void Import(ClothSerializeData sdata, bool deepCopy = false)
        {
            clothType = sdata.clothType;
            sourceRenderers = new List<Renderer>(sdata.sourceRenderers);
            paintMode = sdata.paintMode;
            paintMaps = new List<Texture>(sdata.paintMaps);
            rootBones = new List<Transform>(sdata.rootBones);
            colliderCollisionConstraint = new ColliderCollisionConstraintData
            {
                colliderList = new List<Component>(sdata.colliderCollisionConstraint.colliderList)
            };
            selfCollisionConstraint = new SelfCollisionConstraintData
            {
                syncPartner = sdata.selfCollisionConstraint.syncPartner
            };
        }
    }

    [Serializable]
    public class ColliderCollisionConstraintData
    {
        public List<Component> colliderList = new List<Component>();
    }

    [Serializable]
    public class SelfCollisionConstraintData
    {
        public MagicaCloth syncPartner;
    }

    /// <summary>The cloth's vertex selection data.</summary>
    [Serializable]
    public class ClothSerializeData2
    {
        public SelectionData selectionData = new SelectionData();
        public List<VertexAttribute> vertexAttributeList = new List<VertexAttribute>();
    }

    /// <summary>Which vertices are fixed and which move, by position.</summary>
    [Serializable]
    public class SelectionData
    {
        public float3[] positions = new float3[0];
        public VertexAttribute[] attributes = new VertexAttribute[0];
        public float maxConnectionDistance;
        public bool userEdit;
    }

    [Serializable]
    public struct VertexAttribute
    {
        public static readonly VertexAttribute Fixed = new VertexAttribute(1);
        public static readonly VertexAttribute Move = new VertexAttribute(2);

        public byte Value;

        public VertexAttribute(byte value)
        {
            Value = value;
        }

        public override string ToString() => Value == 1 ? "Fixed" : Value == 2 ? "Move" : "Invalid";
    }

    /// <summary>Takes the place of Unity.Mathematics.float3 here.</summary>
    [Serializable]
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
