/*
 * Smooths a stream of Vector3 or Quaternion samples taken at a fixed rate. Filter splits each
 * sample into floats and updates a speed for each component. It then moves the stored value toward
 * the sample by a factor that grows with the overall speed. The value and speed arrays are set by
 * the first call, so one instance serves one stream.
 */
using System;
using UnityEngine;

/// <summary>
/// 定频 1€ 滤波：截止频率为 minCutoff 加 beta 乘以滤波后的速度，速度本身按 dCutoff 滤波。
/// 支持 Vector3 与 Quaternion；四元数逐分量滤波，由调用方归一化。
/// </summary>
public sealed class OneEuroFilter<T>
{
    readonly float frequency;
    readonly float minCutoff;
    readonly float beta;
    readonly float dCutoff;
    float[] value;
    float[] speed;

    public OneEuroFilter(float frequency, float minCutoff, float beta, float dCutoff)
    {
        this.frequency = frequency;
        this.minCutoff = minCutoff;
        this.beta = beta;
        this.dCutoff = dCutoff;
    }

    public T Filter(T input)
    {
        float[] x = Components(input);
        // The first sample is returned unchanged and seeds the state with zero speed.
        if (value == null)
        {
            value = x;
            speed = new float[x.Length];
            return input;
        }

        float speedSquared = 0f;
        float speedAlpha = Alpha(dCutoff);
        for (int i = 0; i < x.Length; i++)
        {
            // The step between samples times frequency gives units per second, which is then
            // low-passed.
            speed[i] += speedAlpha * ((x[i] - value[i]) * frequency - speed[i]);
            speedSquared += speed[i] * speed[i];
        }

        float alpha = Alpha(minCutoff + beta * Mathf.Sqrt(speedSquared));
        for (int i = 0; i < x.Length; i++)
        {
            value[i] += alpha * (x[i] - value[i]);
        }
        return Compose(value);
    }

    // 一阶低通在该截止频率下的平滑系数。
    float Alpha(float cutoff)
    {
        float tau = 1f / (2f * Mathf.PI * cutoff);
        // With frequency 90 and cutoff 1, tau is about 0.159, so alpha is 1/(1+14.3), about 0.065.
        return 1f / (1f + tau * frequency);
    }

    static float[] Components(T input)
    {
        switch (input)
        {
        case Vector3 v: return new[] { v.x, v.y, v.z };
        case Quaternion q: return new[] { q.x, q.y, q.z, q.w };
        default: throw new NotSupportedException(typeof(T).Name);
        }
    }

    static T Compose(float[] c)
    {
        // Three floats build a Vector3; any other count builds a Quaternion.
        object result = c.Length == 3 ? new Vector3(c[0], c[1], c[2]) : (object)new Quaternion(c[0], c[1], c[2], c[3]);
        return (T)result;
    }
}
