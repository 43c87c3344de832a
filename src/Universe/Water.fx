// 水面のシェーダー
float Fogend;
float Fogrange;
float3 LightDirection[3];
float4 LightDiffuse[3];
float4 LightAmbient;
float4 WaterDiffuse;
float4 WaterFrothColor;
float WaterTransparency;
int WaterShininess;
float WaterSpecularReflect;
float WaveTextureScale;
float StripeWaveSize;
float StripeWaveSpeed;
float WaveMinimum;
float4 CameraPosition;
float4x4 worldMatrix;
float4x4 worldViewProjection;
texture WaterSurface;
sampler WaterSampler = sampler_state { Texture = <WaterSurface>; MinFilter = Linear; MagFilter = Linear; AddressU = Wrap; AddressV = Wrap; };

struct VS_OUTPUT { float4 Pos : POSITION; float2 Tex : TEXCOORD0; };

VS_OUTPUT WaterVS(float4 Pos : POSITION)
{
    VS_OUTPUT Out;
    Out.Pos = mul(Pos, worldViewProjection);
    Out.Tex = mul(Pos, worldMatrix).xz * WaveTextureScale;
    return Out;
}

float4 WaterPS(float2 Tex : TEXCOORD0) : COLOR0
{
    float4 Col = WaterDiffuse * (LightAmbient + LightDiffuse[0]) * tex2D(WaterSampler, Tex);
    Col.a = WaterTransparency;
    return Col;
}

technique WaterStripe { pass P0 { VertexShader = compile vs_2_0 WaterVS(); PixelShader = compile ps_2_0 WaterPS(); } }
technique Water { pass P0 { VertexShader = compile vs_2_0 WaterVS(); PixelShader = compile ps_2_0 WaterPS(); } }
technique WaterMapMode { pass P0 { VertexShader = compile vs_2_0 WaterVS(); PixelShader = compile ps_2_0 WaterPS(); } }
technique UnderWaterStripe { pass P0 { VertexShader = compile vs_2_0 WaterVS(); PixelShader = compile ps_2_0 WaterPS(); } }
technique UnderWater { pass P0 { VertexShader = compile vs_2_0 WaterVS(); PixelShader = compile ps_2_0 WaterPS(); } }
technique WaterWire { pass P0 { VertexShader = compile vs_2_0 WaterVS(); PixelShader = compile ps_2_0 WaterPS(); } }
