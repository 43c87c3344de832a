// 編集表示のシェーダー
float4x4 worldViewProjection;
float4 EditDiffuse;

float4 EditVS(float4 Pos : POSITION) : POSITION
{
    return mul(Pos, worldViewProjection);
}

float4 EditPS() : COLOR0
{
    return EditDiffuse;
}

technique EditTechnique { pass P0 { VertexShader = compile vs_2_0 EditVS(); PixelShader = compile ps_2_0 EditPS(); } }
