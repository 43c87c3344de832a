// 地面のシェーダー
float Fogend;
float Fogrange;
float3 LightDirection[3];
float4 LightDiffuse[3];
float4 LightAmbient;
float4 MaterialSnowColor;
float NettedRayPow;
float NettedRayScale;
float NettedRayTop;
float4x4 worldMatrix;
float4x4 worldViewProjection;
texture RockSurface;
texture GrassSurface;
texture BeachSurface;
texture FlowerSurface;
texture StoneSurface;
texture MaskSurface;
texture NettedRaySurface;
sampler GrassSampler = sampler_state { Texture = <GrassSurface>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };

struct VS_OUTPUT { float4 Pos : POSITION; float4 Diffuse : COLOR0; float2 Tex : TEXCOORD0; };

VS_OUTPUT GroundVS(float4 Pos : POSITION, float3 Normal : NORMAL, float4 Diffuse : COLOR0, float2 Tex : TEXCOORD0)
{
    VS_OUTPUT Out;
    Out.Pos = mul(Pos, worldViewProjection);
    float3 N = normalize(mul(Normal, (float3x3)worldMatrix));
    Out.Diffuse = Diffuse * (LightAmbient + LightDiffuse[0] * max(0, dot(N, -LightDirection[0])));
    Out.Tex = Tex;
    return Out;
}

float4 GroundPS(float4 Diffuse : COLOR0, float2 Tex : TEXCOORD0) : COLOR0
{
    return Diffuse * tex2D(GrassSampler, Tex);
}

technique GroundTopping1Light { pass P0 { VertexShader = compile vs_2_0 GroundVS(); PixelShader = compile ps_2_0 GroundPS(); } }
technique GroundTopping2Light { pass P0 { VertexShader = compile vs_2_0 GroundVS(); PixelShader = compile ps_2_0 GroundPS(); } }
technique GroundTopping3Light { pass P0 { VertexShader = compile vs_2_0 GroundVS(); PixelShader = compile ps_2_0 GroundPS(); } }
technique Ground1Light { pass P0 { VertexShader = compile vs_2_0 GroundVS(); PixelShader = compile ps_2_0 GroundPS(); } }
technique Ground2Light { pass P0 { VertexShader = compile vs_2_0 GroundVS(); PixelShader = compile ps_2_0 GroundPS(); } }
technique Ground3Light { pass P0 { VertexShader = compile vs_2_0 GroundVS(); PixelShader = compile ps_2_0 GroundPS(); } }
technique GroundWire { pass P0 { VertexShader = compile vs_2_0 GroundVS(); PixelShader = compile ps_2_0 GroundPS(); } }
