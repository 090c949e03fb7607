#nullable enable

using System;
using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// 音效展示组件：
/// - mode: OneShot / Loop
/// - type: 外部传入的音效类型
/// - offset: 相对 follow 的偏移
/// </summary>
[Serializable]
public struct AudioEffect : IComponentData
{
    /// <summary>
    /// Consumed and removed by AudioEffectPresenterSystem on the first frame the audio manager is
    /// ready; one-shot and loop requests both last one update.
    /// </summary>
    public SoundType type;
    public AudioEffectMode mode;
    public float3 offset;

    // follow
    public Entity follow;

    // 可选：生命周期策略
    public int stopWhenOwnerDestroyed; // 1/0
}

/// <summary>
/// Standalone entity tracking one playing loop; it is never attached to the requesting entity, so
/// it outlives it.
/// </summary>
public struct AudioEffectInstance : IComponentData
{
    public int handle;           // 句柄
    public Entity follow;        // 跟随实体
    public float3 offset;        // 偏移
    public float fadeOut;        // loop 停止时的淡出（秒）
}

public enum AudioEffectMode
{
    OneShot,
    Loop
}
