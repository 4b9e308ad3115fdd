/*
 * Holds two address strings, a detector distance and a trailing invalid-point count, with a static
 * mapper that copies same-named members from DDGen.
 */
using AutoMapper;

namespace DoubleDataGenerate.Core
{
    public class DDGenJsonDb
    {
        public string Addr0 = "127.0.0.1:20000"; // IP地址
        public string Addr1 = "127.0.0.1:20000"; // IP地址
        public double Distance = 40; // 两个检测器的距离
        public int Mix = 6;  // 测厚区域末尾无效数据点个数

        /// <summary>
        /// Configures only DDGen to DDGenJsonDb, so mapping the other way needs its own map.
        /// </summary>
        public static Mapper Mapper { get; } = new Mapper(new MapperConfiguration(c =>
        {
            c.CreateMap<DDGen, DDGenJsonDb>();
        }));
    }
}
