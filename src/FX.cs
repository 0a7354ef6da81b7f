using UnityEngine;

namespace LorlaRia
{
    // Spawna um prefab por id (Resources/FX/<id>) e se destrói sozinho.
    public static class FX
    {
        public static GameObject Spawn(string id, Vector3 pos, float life = 4f)
        {
            // Loads from Resources on every call; returns null when no prefab exists under
            // FX/<id>, so callers must accept a null result.
            var prefab = Resources.Load<GameObject>($"FX/{id}");
            if (!prefab) return null;
            var go = Object.Instantiate(prefab, pos, Quaternion.identity);
            Object.Destroy(go, life);
            return go;
        }
    }
}
