// 宇宙(星空と月)のシェーダー
float4 ZenithColor;
float4 MoonDiffuse;
float4 ConstellationColor;
float4x4 worldViewProjection;
texture StarSurface;
texture MoonSurface;
sampler StarSampler = sampler_state { Texture = <StarSurface>; MinFilter = Linear; MagFilter = Linear; };
sampler MoonSampler = sampler_state { Texture = <MoonSurface>; MinFilter = Linear; MagFilter = Linear; };

struct VS_OUTPUT { float4 Pos : POSITION; float4 Diffuse : COLOR0; float2 Tex : TEXCOORD0; };

VS_OUTPUT SpaceVS(float4 Pos : POSITION, float4 Diffuse : COLOR0, float2 Tex : TEXCOORD0)
{
    VS_OUTPUT Out;
    Out.Pos = mul(Pos, worldViewProjection);
    Out.Diffuse = Diffuse;
    Out.Tex = Tex;
    return Out;
}

float4 SpacePS(float2 Tex : TEXCOORD0) : COLOR0 { return tex2D(StarSampler, Tex); }
float4 MoonPS(float2 Tex : TEXCOORD0) : COLOR0 { return MoonDiffuse * tex2D(MoonSampler, Tex); }
float4 StarPS(float4 Diffuse : COLOR0) : COLOR0 { return Diffuse; }
float4 StarWhitePS(float4 Diffuse : COLOR0) : COLOR0 { return float4(1, 1, 1, Diffuse.a); }
float4 ConstellationPS() : COLOR0 { return ConstellationColor; }

technique RenderSpace { pass P0 { VertexShader = compile vs_2_0 SpaceVS(); PixelShader = compile ps_2_0 SpacePS(); } }
technique RenderMoon { pass P0 { VertexShader = compile vs_2_0 SpaceVS(); PixelShader = compile ps_2_0 MoonPS(); } }
technique RenderStar { pass P0 { VertexShader = compile vs_2_0 SpaceVS(); PixelShader = compile ps_2_0 StarPS(); } }
technique RenderStarWhite { pass P0 { VertexShader = compile vs_2_0 SpaceVS(); PixelShader = compile ps_2_0 StarWhitePS(); } }
technique RenderConstellation { pass P0 { VertexShader = compile vs_2_0 SpaceVS(); PixelShader = compile ps_2_0 ConstellationPS(); } }
