// 空と雲と太陽のシェーダー
float Fogend;
float Fogrange;
float3 LightDirection[3];
float4 LightDiffuse[3];
float4 LightAmbient;
float4 MaterialCloudColor;
float4 MaterialAtmosphereColor;
float4 ZenithColor;
float CloudBlend;
float AtmosphereBlend;
float4 SunDiffuse;
float SkyRange;
float4 CameraPosition;
float4 NormalWorldSpace;
float4 SwellingPosition;
float SwellingRadius;
float4x4 worldMatrix;
float4x4 worldViewProjection;
texture CloudSurface;
texture SunSurface;
sampler CloudSampler = sampler_state { Texture = <CloudSurface>; MinFilter = Linear; MagFilter = Linear; };
sampler SunSampler = sampler_state { Texture = <SunSurface>; MinFilter = Linear; MagFilter = Linear; };

struct VS_OUTPUT { float4 Pos : POSITION; float2 Tex : TEXCOORD0; };

VS_OUTPUT SkyVS(float4 Pos : POSITION, float2 Tex : TEXCOORD0)
{
    VS_OUTPUT Out;
    Out.Pos = mul(Pos, worldViewProjection);
    Out.Tex = Tex;
    return Out;
}

float4 SkyPS(float2 Tex : TEXCOORD0) : COLOR0
{
    float4 Cloud = MaterialCloudColor * (LightAmbient + LightDiffuse[0]) * tex2D(CloudSampler, Tex).a * CloudBlend;
    return lerp(ZenithColor, MaterialAtmosphereColor, AtmosphereBlend) + Cloud;
}

float4 SunPS(float2 Tex : TEXCOORD0) : COLOR0
{
    return SunDiffuse * tex2D(SunSampler, Tex);
}

technique Sky1Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique Sky2Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique Sky3Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique Cloud1Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique Cloud2Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique Cloud3Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique PlaneSky1Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique PlaneSky2Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique PlaneSky3Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique PlaneCloud1Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique PlaneCloud2Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique PlaneCloud3Light { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
technique RenderSun { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SunPS(); } }
technique RenderWire { pass P0 { VertexShader = compile vs_2_0 SkyVS(); PixelShader = compile ps_2_0 SkyPS(); } }
