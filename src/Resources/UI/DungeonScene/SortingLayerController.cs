/*
 * Puts this object and all its descendants on one sorting layer and order, covering
 * SpriteRenderer, TextMeshPro and MeshRenderer so sprites and 3D text sort together.
 */
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    public class SortingLayerController : MonoBehaviour
    {
        /// <summary>
        /// order defaults to 0, so calling with only a layer name also resets every order to 0.
        /// </summary>
        public void SetSortingLayer(string layerName,int order = 0){

            if(GetComponent<SpriteRenderer>() != null)
            {
                GetComponent<SpriteRenderer>().sortingLayerID = SortingLayer.NameToID(layerName);
                GetComponent<SpriteRenderer>().sortingOrder = order;
            }
            if (GetComponent<TextMeshPro>() != null)
            {
                GetComponent<TextMeshPro>().sortingLayerID = SortingLayer.NameToID(layerName);
                GetComponent<TextMeshPro>().sortingOrder = order;
            }
            if (GetComponent<MeshRenderer>() != null)
            {
                GetComponent<MeshRenderer>().sortingLayerID = SortingLayer.NameToID(layerName);
                GetComponent<MeshRenderer>().sortingOrder = order;
            }
            // Passing true includes inactive children, so objects shown later already carry the
            // new layer.
            foreach (SpriteRenderer spriteRenderer in GetComponentsInChildren<SpriteRenderer>(true))
            {
                spriteRenderer.sortingLayerID = SortingLayer.NameToID(layerName);
                spriteRenderer.sortingOrder = order;
            }
            foreach (TextMeshPro textMeshPro in GetComponentsInChildren<TextMeshPro>(true))
            {
                textMeshPro.sortingLayerID = SortingLayer.NameToID(layerName);
                textMeshPro.sortingOrder = order;
            }
            foreach (MeshRenderer meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                meshRenderer.sortingLayerID = SortingLayer.NameToID(layerName);
                meshRenderer.sortingOrder = order;
            }
        }
    }
}
