/*
 * Drives a shader's "_Phase" float: Initialize seeds it with a random value between 0 and 20,
 * Update advances it by 0.55 per second, and OnDestroy destroys the material, so the component
 * owns whatever material it is given.
 */
using UnityEngine;

namespace ProjectMomentum.Client
{
    public sealed class BrainRotSmokeVfx : MonoBehaviour
    {
        private Material effectMaterial;
        private float phase;

        public void Initialize(Material material)
        {
            effectMaterial = material;
            phase = Random.Range(0f, 20f);
            effectMaterial.SetFloat("_Phase", phase);
        }

        private void Update()
        {
            if (effectMaterial == null)
            {
                return;
            }

            phase += Time.deltaTime * 0.55f;
            effectMaterial.SetFloat("_Phase", phase);
        }

        private void OnDestroy()
        {
            if (effectMaterial != null)
            {
                Destroy(effectMaterial);
            }
        }
    }
}
