/*
 * Builds one shared AutoMapper mapper for sample, scan and boltmap records. It turns their array
 * members into JSON strings for the Db_ rows and parses them back on the reverse maps. It also
 * gives Lc_ScanData a self-map for making copies.
 */
using AutoMapper;
using Newtonsoft.Json;
using System;

namespace DoubleDataGenerate.Core.Model
{
    public class ThkLcAutoMapperProfile
    {
        public static Mapper Mapper { get; } = new Mapper(new MapperConfiguration(c =>
        {
            // The int array SampleADs goes to JSON text and is parsed back as int[].
            c.CreateMap<Lc_SampleData, Db_SampleData>()
                .ForMember(s => s.SampleADs, opt => opt.MapFrom(s => JsonConvert.SerializeObject(s.SampleADs)))
                .ReverseMap()
                .ForMember(s => s.SampleADs, opt => opt.MapFrom(s => JsonConvert.DeserializeObject<int[]>(s.SampleADs)))
                ;

            // The double array Datas in a scan goes to JSON text, for example {3, 4.5} becomes
            // "[3.0,4.5]".
            c.CreateMap<Lc_ScanData, Db_ScanData>()
                .ForMember(s => s.Datas, opt => opt.MapFrom(s => JsonConvert.SerializeObject(s.Datas)))
                .ReverseMap()
                .ForMember(s => s.Datas, opt => opt.MapFrom(s => JsonConvert.DeserializeObject<double[]>(s.Datas)))
                ;

            // Self-map used to copy a scan: Datas is cloned so the copy and the source do not
            // share one array.
            c.CreateMap<Lc_ScanData, Lc_ScanData>()
                .ForMember(s => s.Datas, opt => opt.MapFrom(s => s.Datas.Clone()))
                ;

            // Boltmap ranges are stored as JSON text and read back as Misc.Range[].
            c.CreateMap<Lc_BoltmapData, Db_BoltmapData>()
                .ForMember(s => s.Map, opt => opt.MapFrom(s => JsonConvert.SerializeObject(s.Map)))
                .ReverseMap()
                .ForMember(s => s.Map, opt => opt.MapFrom(s => JsonConvert.DeserializeObject<Misc.Range[]>(s.Map)))
                ;

        }));
    }
}
