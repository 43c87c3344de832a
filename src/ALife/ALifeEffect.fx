// 命のシェーダー
float4x4 viewProjection;
float4x4 worldMatrix;
float4x4 WeightMatrix1;
float4x4 WeightMatrix2;
bool WeightEnable;
float4x3 WorldMatrixArray[64];
float4 LightDirection;
float4 LightDiffuse;
float4 LightAmbient;
float Fogend;
float Fogrange;
float4 MaterialAmbient;
float4 MaterialDiffuse;
float4 MaterialEmissive;
float4 MaterialSpecular;
int MaterialShininess;
bool SpecularEnable;
bool TextureUse;
bool WaterColorBlend;
float4 WaterColor;
float MorphPow;
float NettedRayPow;
float NettedRayScale;
float FlutP;
float FlutXR;
float FlutXP;
float FlutXN;
float FlutYR;
float FlutYP;
float FlutYN;
texture LifeSurface;
texture NettedRaySurface;
sampler LifeSampler = sampler_state { Texture = <LifeSurface>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };

struct VS_OUTPUT { float4 Pos : POSITION; float4 Diffuse : COLOR0; float2 Tex : TEXCOORD0; float Fog : FOG; };

// 光源と材質から頂点色、視野距離から霧を求める
VS_OUTPUT Lighting(float4 P, float3 N, float2 Tex, uniform bool bFog)
{
    VS_OUTPUT Out;
    Out.Pos = mul(P, viewProjection);
    Out.Diffuse = MaterialAmbient * LightAmbient + MaterialDiffuse * LightDiffuse * max(0, dot(normalize(N), -LightDirection.xyz)) + MaterialEmissive;
    Out.Diffuse.a = MaterialDiffuse.a;
    Out.Tex = Tex;
    Out.Fog = bFog ? saturate((Fogend - Out.Pos.w) / Fogrange) : 1;
    return Out;
}

// ひれのはためき
float3 Flutter(float3 P, float Fw)
{
    P.z += (sin(P.x * FlutXP + FlutP) * FlutXR + sin(P.y * FlutYP - FlutP) * FlutYR) * Fw;
    return P;
}

VS_OUTPUT MarkVS(float3 P : POSITION, float3 N : NORMAL)
{
    return Lighting(mul(float4(P, 1), worldMatrix), mul(N, (float3x3)worldMatrix), 0, true);
}

VS_OUTPUT BlendVS(float2 Tex : TEXCOORD0, float3 P0 : POSITION0, float3 N0 : NORMAL0, float3 P1 : POSITION1, float3 N1 : NORMAL1)
{
    float4 P = mul(float4(lerp(P0, P1, MorphPow), 1), worldMatrix);
    return Lighting(P, mul(lerp(N0, N1, MorphPow), (float3x3)worldMatrix), Tex, true);
}

VS_OUTPUT WeightVS(float3 P0 : POSITION, float3 N0 : NORMAL, float2 Tex : TEXCOORD0, float W : BLENDWEIGHT, uniform bool bFog)
{
    float4 P = mul(float4(P0, 1), worldMatrix);
    float3 N = mul(N0, (float3x3)worldMatrix);
    if (WeightEnable)
    {
        P = lerp(mul(float4(P0, 1), WeightMatrix1), mul(float4(P0, 1), WeightMatrix2), W);
        N = lerp(mul(N0, (float3x3)WeightMatrix1), mul(N0, (float3x3)WeightMatrix2), W);
    }
    return Lighting(P, N, Tex, bFog);
}

VS_OUTPUT Swim2VS(float2 Tex : TEXCOORD0, float Fw : TEXCOORD1, float W : BLENDWEIGHT, float4 I : BLENDINDICES,
    float3 P0 : POSITION0, float3 N0 : NORMAL0, float3 P1 : POSITION1, float3 N1 : NORMAL1, uniform bool bFog)
{
    float4 P = mul(float4(Flutter(lerp(P0, P1, MorphPow), Fw), 1), worldMatrix);
    float3 N = mul(lerp(N0, N1, MorphPow), (float3x3)worldMatrix);
    float3 Pw = mul(P, WorldMatrixArray[I.x]) * W + mul(P, WorldMatrixArray[I.y]) * (1 - W);
    float3 Nw = mul(N, (float3x3)WorldMatrixArray[I.x]) * W + mul(N, (float3x3)WorldMatrixArray[I.y]) * (1 - W);
    return Lighting(float4(Pw, 1), Nw, Tex, bFog);
}

VS_OUTPUT Swim4VS(float2 Tex : TEXCOORD0, float Fw : TEXCOORD1, float3 W : BLENDWEIGHT, float4 I : BLENDINDICES,
    float3 P0 : POSITION0, float3 N0 : NORMAL0, float3 P1 : POSITION1, float3 N1 : NORMAL1, uniform bool bFog)
{
    float4 P = mul(float4(Flutter(lerp(P0, P1, MorphPow), Fw), 1), worldMatrix);
    float3 N = mul(lerp(N0, N1, MorphPow), (float3x3)worldMatrix);
    float W3 = 1 - W.x - W.y - W.z;
    float3 Pw = mul(P, WorldMatrixArray[I.x]) * W.x + mul(P, WorldMatrixArray[I.y]) * W.y + mul(P, WorldMatrixArray[I.z]) * W.z + mul(P, WorldMatrixArray[I.w]) * W3;
    float3 Nw = mul(N, (float3x3)WorldMatrixArray[I.x]) * W.x + mul(N, (float3x3)WorldMatrixArray[I.y]) * W.y + mul(N, (float3x3)WorldMatrixArray[I.z]) * W.z + mul(N, (float3x3)WorldMatrixArray[I.w]) * W3;
    return Lighting(float4(Pw, 1), Nw, Tex, bFog);
}

float4 LifePS(float4 Diffuse : COLOR0, float2 Tex : TEXCOORD0) : COLOR0
{
    float4 Col = Diffuse;
    if (TextureUse) Col *= tex2D(LifeSampler, Tex);
    // 水の色に溶け込ませる
    if (WaterColorBlend) Col.rgb = lerp(WaterColor.rgb, Col.rgb, Col.a);
    return Col;
}

technique Mark { pass P0 { VertexShader = compile vs_2_0 MarkVS(); PixelShader = compile ps_2_0 LifePS(); } }
technique Blend { pass P0 { VertexShader = compile vs_2_0 BlendVS(); PixelShader = compile ps_2_0 LifePS(); } }
technique Weight { pass P0 { VertexShader = compile vs_2_0 WeightVS(true); PixelShader = compile ps_2_0 LifePS(); } }
technique WeightWPF { pass P0 { VertexShader = compile vs_2_0 WeightVS(false); PixelShader = compile ps_2_0 LifePS(); } }
technique SwimBlend2 { pass P0 { VertexShader = compile vs_2_0 Swim2VS(true); PixelShader = compile ps_2_0 LifePS(); } }
technique SwimBlend2WPF { pass P0 { VertexShader = compile vs_2_0 Swim2VS(false); PixelShader = compile ps_2_0 LifePS(); } }
technique SwimBlend4 { pass P0 { VertexShader = compile vs_2_0 Swim4VS(true); PixelShader = compile ps_2_0 LifePS(); } }
technique SwimBlend4WPF { pass P0 { VertexShader = compile vs_2_0 Swim4VS(false); PixelShader = compile ps_2_0 LifePS(); } }
