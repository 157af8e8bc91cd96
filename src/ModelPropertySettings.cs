/*
 * Shows, hides and re-materials parts of the model in three ways: by tag plus a material suffix,
 * by object name plus a material name, and by toggling annotation groups by name. Materials come
 * only from MaterialList, matched on their names. Annotations are found through the tags
 * "Annotation" and "annotation". ToggleFeature hides every annotation first and remembers the last
 * key, so a repeated key acts as an off switch.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ModelPropertySettings : MonoBehaviour
{
    /// <summary>
    /// Every material assignment below searches this list by Material.name.
    /// </summary>
    public List<Material> MaterialList;

    private string currentAnnotationName;

    public void SetOpacityWithTag(string tag, string mode)
    {
        // Only the lookup tag has its first letter upper-cased, so tag "skull" finds objects
        // tagged "Skull" while the material name below still starts with "skull". An empty tag
        // throws on tag[0].
        GameObject[] modelChunk = GameObject.FindGameObjectsWithTag(char.ToUpper(tag[0]) + tag.Substring(1));

        // Mode "none" disables every MeshRenderer under each tagged object, children included; any
        // other mode re-enables them with a material.
        if(mode == "none")
        {
            foreach (GameObject chunk in modelChunk)
            {
                foreach (MeshRenderer mesh in chunk.GetComponentsInChildren<MeshRenderer>())
                {
                    mesh.enabled = false;
                }
            }
        }
        else
        {
            foreach (GameObject chunk in modelChunk)
            {
                foreach (MeshRenderer mesh in chunk.GetComponentsInChildren<MeshRenderer>())
                {
                    // Builds names such as "skull_transparent". With no match, FirstOrDefault
                    // yields null, and that null is what gets assigned.
                    Material mat = MaterialList.Where(m => m.name == tag + "_" + mode).FirstOrDefault();

                    mesh.material = mat;

                    mesh.enabled = true;
                }
            }
        }
    }

    public void SetOpacityWithName(string name, string materialName)
    {
        GameObject component = GameObject.Find(name);

        if (component == null)
            return;

        // Only the found object's own MeshRenderer is changed, not the MeshRenderers of its
        // children.
        MeshRenderer meshRenderer = component.GetComponent<MeshRenderer>();

        if(materialName != "clear")
        {

            meshRenderer.enabled = true;

            // SingleOrDefault throws if two list entries share this name.
            Material materialApplied = MaterialList.Where(material => material.name == materialName).SingleOrDefault();

            if (materialApplied != null)
                meshRenderer.material = MaterialList.Where(material => material.name == materialName).SingleOrDefault();
            else
                meshRenderer.material.shader = Shader.Find("Ciconia Studio/Double Sided/Standard/Diffuse");
        }
        else
        {
            meshRenderer.enabled = false;
        }
    }

    public void HideAllCaseAnnotations()
    {
        GameObject[] modelChunk = GameObject.FindGameObjectsWithTag("Annotation");

        foreach(GameObject chunk in modelChunk)
        {
            // Every Renderer kind is disabled, not only meshes.
            Renderer[] renderers = chunk.GetComponentsInChildren<Renderer>();

            foreach (Renderer renderer in renderers)
            {
                renderer.enabled = false;
            }
        }

        // Tags are case-sensitive, so both spellings are searched.
        modelChunk = GameObject.FindGameObjectsWithTag("annotation");

        foreach (GameObject chunk in modelChunk)
        {
            Renderer[] renderers = chunk.GetComponentsInChildren<Renderer>();

            foreach (Renderer renderer in renderers)
            {
                renderer.enabled = false;
            }
        }
    }

    public void ToggleFeature(string key)
    {
        HideAllCaseAnnotations();

        // Asking for the annotation that is already shown clears the key and leaves everything
        // hidden, so the same key alternates between on and off.
        if(key == currentAnnotationName && !string.IsNullOrEmpty(currentAnnotationName))
        {
            currentAnnotationName = string.Empty;

            return;
        }
           
        currentAnnotationName = key;

        GameObject annotationChunk = GameObject.Find(key);

        if (annotationChunk != null)
        {

            // Only direct children are visited. Each MeshRenderer is flipped rather than set, so
            // the result depends on the state HideAllCaseAnnotations just left.
            foreach (Transform child in annotationChunk.transform)
            {
                MeshRenderer renderer;

                if ((renderer = child.gameObject.GetComponent<MeshRenderer>()) != null)
                    renderer.enabled = !renderer.enabled;
            }
        }
    }
}
