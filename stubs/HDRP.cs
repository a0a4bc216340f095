// Stand-in for Unity's High Definition Render Pipeline package (UnityEngine.Rendering.HighDefinition):
// the pipeline asset the host brings up and the renderer's material step. Nothing is rendered.
namespace UnityEngine.Rendering.HighDefinition
{
    public class HDRenderPipelineAsset : RenderPipelineAsset { }

    public static class HDMaterial
    {
        // The renderer's own setup of a material's passes; there is no renderer here.
        public static bool ValidateMaterial(Material material) => true;
    }
}
