using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.DirectX.Direct3D;
using Planet.ALife;
using Xunit;

namespace Planet.Tests
{
    public class EffectTests
    {
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        private static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        [Fact]
        public void DeviceLoadsEveryEffectAndTextureAndTheLifeShaderSetsItsTechnique()
        {
            var planet = new clsPlanet();
            planet.WPFDxCreate(false, 640, 480, false);

            Assert.NotNull(planet.EditShader);
            Assert.NotNull(planet.RockShader);
            Assert.All(planet.NettedRayTexture, Assert.NotNull);
            // 星空は描画時に読む: Star.dat と箱の面
            Call(planet.SpaceShader, "InitStarObjects");
            Assert.Equal(3, Field(planet.SpaceShader, "mnumStar"));
            Assert.Equal(2, Field(planet.SpaceShader, "mnumConstellation"));
            Call(planet.SpaceShader, "SpaceTextureLoad", true);
            Call(planet.SpaceShader, "SpaceTextureLoad", false);
            Assert.All((Texture[])Field(planet.SpaceShader, "mSpaceTexture"), Assert.NotNull);

            ALifeEffect shader = planet.ALifeShader;
            shader.SetTechnique(ALifeEffect.Technique.SwimBlend4);
            Assert.Equal("SwimBlend4", Field(shader.Effect.Technique, "Name"));
            VertexDeclaration swim = shader.Device.VertexDeclaration;
            shader.SetTechnique(ALifeEffect.Technique.Weight);
            Assert.Equal("Weight", Field(shader.Effect.Technique, "Name"));
            Assert.NotSame(swim, shader.Device.VertexDeclaration);
            shader.SetTechnique(ALifeEffect.Technique.None);
        }

        [Fact]
        public void LadyIndexTablesFitTheVerticesThatLevelSetLaysOut()
        {
            var planet = TestPlanet.Create();
            ALifeEffect shader = planet.ALifeShader;
            Assert.Equal(36, Marshal.SizeOf(typeof(ALifeEffect.VertexWeight2)));

            foreach (float length in new[] { 0.1f, 2f, 100f })
            {
                for (int level = 0; level <= 4; level++)
                {
                    ALifeEffect.LevelSet(ladyGraphicsPanel.DrawType.Stump, length, level, out float step, out int around, out int along, out int notch);
                    Assert.Equal(1f, step * along, 4);
                    ALifeEffect.IndexSet pass = shader.PassIndex[level, notch];
                    // 茎: (周回+1)×(段+1) の輪、詳細度4以外は両端の蓋の中心点
                    Assert.Equal((around + 1) * (along + 1) + (level == 4 ? 0 : 2), pass.VertexNum);
                    short[] index = Indices(pass.Index);
                    Assert.All(index, i => Assert.InRange(i, 0, pass.VertexNum - 1));
                    Assert.Equal(index.Length, (pass.IndexStart[3] + pass.IndexNum[3] * 3));
                    Assert.Equal(around * along * 2, pass.IndexNum[0]);
                    for (int sides = 0; sides < 4; sides++)
                        Assert.InRange(pass.IndexStart[sides] + pass.IndexNum[sides] * 3, 0, index.Length);
                    short[] rev = Indices(pass.IndexRev);
                    Assert.Equal(new[] { index[0], index[2], index[1] }, new[] { rev[0], rev[1], rev[2] });

                    ALifeEffect.LevelSet(ladyGraphicsPanel.DrawType.Tape, length, level, out step, out int across, out along, out notch);
                    ALifeEffect.TapeIndexSet tape = shader.TapeIndex[level, notch];
                    // テープ: 表と裏の２面
                    Assert.Equal((across + 1) * (along + 1) * 2, tape.VertexNum);
                    index = Indices(tape.Index);
                    Assert.Equal(tape.IndexNum * 3, index.Length);
                    Assert.All(index, i => Assert.InRange(i, 0, tape.VertexNum - 1));
                }
            }
        }

        private static short[] Indices(IndexBuffer buffer) =>
            (short[])buffer.Lock(0, 0, LockFlags.None).Read(typeof(short), buffer.SizeInBytes / 2);
    }
}
