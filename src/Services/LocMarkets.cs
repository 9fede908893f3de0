/*
 * Supplies translated labels for the market screens: the top-rising and top-falling lists, the
 * ENERGIES and COMMODITIES group headings, and the message shown when a category has no
 * instruments on the connected server. The labels cover the same twelve languages as the other
 * translation tables and are registered with Loc through a module initializer as the assembly
 * loads.
 */
using System.Runtime.CompilerServices;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Static holder for one initializer. Every language table here carries the same five keys, mixing
/// the rail and markets prefixes, and a new key or language should keep that set complete. Group
/// headings are written in capitals where the script has them.
/// </summary>
internal static class LocMarkets
{
    /// <summary>
    /// Runs automatically once at module load under the same language rules as any module
    /// initializer: static, void, no parameters, not generic. The nested index initializers build
    /// language code, then key, then text, as one value passed to Register.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => Loc.Register(new()
    {
        ["en"] = new()
        {
            ["rail.topRaisers"] = "Top Raisers",
            ["rail.topFallers"] = "Top Fallers",
            ["markets.groupEnergies"] = "ENERGIES",
            ["markets.groupCommodities"] = "COMMODITIES",
            ["rail.emptyCategory"] = "No instruments in this category on this server",
        },
        ["de"] = new()
        {
            ["rail.topRaisers"] = "Top-Gewinner",
            ["rail.topFallers"] = "Top-Verlierer",
            ["markets.groupEnergies"] = "ENERGIE",
            ["markets.groupCommodities"] = "ROHSTOFFE",
            ["rail.emptyCategory"] = "Keine Instrumente in dieser Kategorie auf diesem Server",
        },
        ["es"] = new()
        {
            ["rail.topRaisers"] = "Mayores subidas",
            ["rail.topFallers"] = "Mayores caídas",
            ["markets.groupEnergies"] = "ENERGÍAS",
            ["markets.groupCommodities"] = "MATERIAS PRIMAS",
            ["rail.emptyCategory"] = "No hay instrumentos de esta categoría en este servidor",
        },
        ["pt"] = new()
        {
            ["rail.topRaisers"] = "Maiores altas",
            ["rail.topFallers"] = "Maiores quedas",
            ["markets.groupEnergies"] = "ENERGIAS",
            ["markets.groupCommodities"] = "COMMODITIES",
            ["rail.emptyCategory"] = "Nenhum instrumento desta categoria neste servidor",
        },
        ["ru"] = new()
        {
            ["rail.topRaisers"] = "Лидеры роста",
            ["rail.topFallers"] = "Лидеры падения",
            ["markets.groupEnergies"] = "ЭНЕРГОНОСИТЕЛИ",
            ["markets.groupCommodities"] = "СЫРЬЁ",
            ["rail.emptyCategory"] = "В этой категории нет инструментов на этом сервере",
        },
        ["zh"] = new()
        {
            ["rail.topRaisers"] = "涨幅榜",
            ["rail.topFallers"] = "跌幅榜",
            ["markets.groupEnergies"] = "能源",
            ["markets.groupCommodities"] = "大宗商品",
            ["rail.emptyCategory"] = "该服务器上此分类暂无品种",
        },
        ["hi"] = new()
        {
            ["rail.topRaisers"] = "शीर्ष बढ़त",
            ["rail.topFallers"] = "शीर्ष गिरावट",
            ["markets.groupEnergies"] = "ऊर्जा",
            ["markets.groupCommodities"] = "कमोडिटी",
            ["rail.emptyCategory"] = "इस सर्वर पर इस श्रेणी में कोई इंस्ट्रूमेंट नहीं है",
        },
        ["ar"] = new()
        {
            ["rail.topRaisers"] = "الأكثر ارتفاعاً",
            ["rail.topFallers"] = "الأكثر انخفاضاً",
            ["markets.groupEnergies"] = "الطاقة",
            ["markets.groupCommodities"] = "السلع",
            ["rail.emptyCategory"] = "لا توجد أدوات في هذه الفئة على هذا الخادم",
        },
        ["fa"] = new()
        {
            ["rail.topRaisers"] = "بیشترین رشد",
            ["rail.topFallers"] = "بیشترین افت",
            ["markets.groupEnergies"] = "انرژی",
            ["markets.groupCommodities"] = "کالاها",
            ["rail.emptyCategory"] = "در این دسته ابزاری روی این سرور نیست",
        },
        ["ur"] = new()
        {
            ["rail.topRaisers"] = "سب سے زیادہ اضافہ",
            ["rail.topFallers"] = "سب سے زیادہ کمی",
            ["markets.groupEnergies"] = "توانائی",
            ["markets.groupCommodities"] = "اجناس",
            ["rail.emptyCategory"] = "اس سرور پر اس زمرے میں کوئی انسٹرومنٹ نہیں",
        },
        ["vi"] = new()
        {
            ["rail.topRaisers"] = "Tăng mạnh nhất",
            ["rail.topFallers"] = "Giảm mạnh nhất",
            ["markets.groupEnergies"] = "NĂNG LƯỢNG",
            ["markets.groupCommodities"] = "HÀNG HÓA",
            ["rail.emptyCategory"] = "Không có công cụ nào thuộc danh mục này trên máy chủ",
        },
        ["ka"] = new()
        {
            ["rail.topRaisers"] = "ტოპ ზრდადი",
            ["rail.topFallers"] = "ტოპ კლებადი",
            ["markets.groupEnergies"] = "ენერგორესურსები",
            ["markets.groupCommodities"] = "საქონელი",
            ["rail.emptyCategory"] = "ამ კატეგორიაში ინსტრუმენტები ამ სერვერზე არ არის",
        },
    });
}
