/*
 * Reports which render pipeline the default graphics asset belongs to: a null asset means
 * built-in, otherwise its type name is searched for the HDRP or URP asset names.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public static class RenderPipelineChecker
{
    public static RenderPipelineType Get()
    {
        RenderPipelineAsset currentPipeline = GraphicsSettings.defaultRenderPipeline;

        if (currentPipeline == null)
        {
            return RenderPipelineType.BuiltIn;
        }
        else if (currentPipeline.GetType().ToString().Contains("HDRenderPipelineAsset"))
        {
            return RenderPipelineType.HDRP;
        }
        else if (currentPipeline.GetType().ToString().Contains("UniversalRenderPipelineAsset"))
        {
            return RenderPipelineType.URP;
        }
        else
        {
            // Any other custom pipeline asset lands here.
            return RenderPipelineType.Unknown;
        }
    }
}
