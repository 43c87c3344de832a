/*
 * Checks the shader that TestPlanet builds in two ways. Switching technique must replace the
 * device's vertex declaration. For every detail level 0 to 4 and three part lengths, the index
 * tables picked by LevelSet's notch must fit the vertex grid it lays out. Index buffers are read
 * back through Lock as 16-bit values and checked against each table's VertexNum and the per-side
 * start and count fields.
 */
using Microsoft.DirectX.Direct3D;
using Planet.ALife;
using Xunit;

namespace Planet.Tests
{
    public class EffectTests
    {
        [Fact]
        public void TheLifeShaderSetsEachTechniquesVertexDeclaration()
        {
            ALifeEffect shader = TestPlanet.Create().ALifeShader;
            shader.SetTechnique(ALifeEffect.Technique.SwimBlend4);
            VertexDeclaration swim = shader.Device.VertexDeclaration;
            shader.SetTechnique(ALifeEffect.Technique.Weight);
            Assert.NotSame(swim, shader.Device.VertexDeclaration);
            shader.SetTechnique(ALifeEffect.Technique.None);
        }

        [Fact]
        public void LadyIndexTablesFitTheVerticesThatLevelSetLaysOut()
        {
            var planet = TestPlanet.Create();
            ALifeEffect shader = planet.ALifeShader;

            foreach (float length in new[] { 0.1f, 2f, 100f })
            {
                for (int level = 0; level <= 4; level++)
                {
                    ALifeEffect.LevelSet(ladyGraphicsPanel.DrawType.Stump, length, level, out float step, out int around, out int along, out int notch);
                    // The steps must cover unit length exactly, e.g. along 4 with step 0.25.
                    Assert.Equal(1f, step * along, 4);
                    ALifeEffect.IndexSet pass = shader.PassIndex[level, notch];
                    // 茎: (周回+1)×(段+1) の輪、詳細度4以外は両端の蓋の中心点
                    Assert.Equal((around + 1) * (along + 1) + (level == 4 ? 0 : 2), pass.VertexNum);
                    short[] index = Indices(pass.Index);
                    Assert.All(index, i => Assert.InRange(i, 0, pass.VertexNum - 1));
                    // IndexNum counts triangles, hence the factor 3; the fourth side range must
                    // end exactly where the buffer ends.
                    Assert.Equal(index.Length, (pass.IndexStart[3] + pass.IndexNum[3] * 3));
                    // Each quad of the around-by-along ring grid gives two triangles, e.g. around
                    // 6, along 4 gives 48.
                    Assert.Equal(around * along * 2, pass.IndexNum[0]);
                    for (int sides = 0; sides < 4; sides++)
                        Assert.InRange(pass.IndexStart[sides] + pass.IndexNum[sides] * 3, 0, index.Length);
                    short[] rev = Indices(pass.IndexRev);
                    // IndexRev holds the same triangles with the opposite winding, seen in the
                    // first triangle's second and third indices being swapped.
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

        /// <summary>
        /// Lock(0, 0) locks the whole buffer; SizeInBytes / 2 is the number of 16-bit indices in
        /// it.
        /// </summary>
        private static short[] Indices(IndexBuffer buffer) =>
            (short[])buffer.Lock(0, 0, LockFlags.None).Read(typeof(short), buffer.SizeInBytes / 2);
    }
}
