// 岩のシェーダー
float Fogend;
float Fogrange;
float4 RockLightDirection;
float4 RockLightDiffuse;
float4 LightAmbient;
float4 RockDiffuse;
float NettedRayPow;
float NettedRayScale;
float4x4 worldMatrix;
float4x4 worldViewProjection;
texture RockSurface;
texture NettedRaySurface;
sampler RockSampler = sampler_state { Texture = <RockSurface>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };

struct VS_OUTPUT { float4 Pos : POSITION; float4 Diffuse : COLOR0; float2 Tex : TEXCOORD0; };

VS_OUTPUT RockVS(float4 Pos : POSITION, float3 Normal : NORMAL, float2 Tex : TEXCOORD0)
{
    VS_OUTPUT Out;
    Out.Pos = mul(mul(Pos, worldMatrix), worldViewProjection);
    float3 N = normalize(mul(Normal, (float3x3)worldMatrix));
    Out.Diffuse = RockDiffuse * (LightAmbient + RockLightDiffuse * max(0, dot(N, -RockLightDirection.xyz)));
    Out.Tex = Tex;
    return Out;
}

float4 RockPS(float4 Diffuse : COLOR0, float2 Tex : TEXCOORD0) : COLOR0
{
    return Diffuse * tex2D(RockSampler, Tex);
}

technique RockLight { pass P0 { VertexShader = compile vs_2_0 RockVS(); PixelShader = compile ps_2_0 RockPS(); } }
