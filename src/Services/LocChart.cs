/*
 * Registers the text for chart template management and for the chart settings page with
 * Loc.Register when the module loads. The table is keyed first by language code and then by
 * message key. Each of the twelve languages carries the same seventeen keys. Eight are under
 * chart.templates: the title, the save prompt and button, the name placeholder, apply, delete, the
 * delete confirmation and the empty-list text. Nine are under chartSettings: the page title, the
 * elements heading, grid, order lines, last price line, positions and pending orders, candle
 * colors, and the bullish and bearish labels. The banner comments inside each language only group
 * keys visually and have no effect on lookup.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Chart templates + chart settings page strings, registered through
/// <see cref="Loc.Register"/> for all supported languages.
/// </summary>
internal static class LocChart
{
    [ModuleInitializer]
    internal static void Init() => Loc.Register(new Dictionary<string, Dictionary<string, string>>
    {
        ["en"] = new()
        {
            // == Templates ==================================================
            ["chart.templates.title"]          = "Templates",
            ["chart.templates.save"]           = "Save current chart as a template",
            ["chart.templates.saveBtn"]        = "Save",
            ["chart.templates.namePlaceholder"] = "Template name",
            ["chart.templates.apply"]          = "Apply template",
            ["chart.templates.delete"]         = "Delete template",
            ["chart.templates.confirmDelete"]  = "Tap again to delete",
            ["chart.templates.empty"]          = "No saved templates",

            // == Chart settings page ========================================
            ["chartSettings.title"]         = "Chart settings",
            ["chartSettings.elements"]      = "Chart elements",
            ["chartSettings.grid"]          = "Grid",
            ["chartSettings.orderLines"]    = "Order lines",
            ["chartSettings.lastPriceLine"] = "Last price line",
            ["chartSettings.positionsPending"] = "Open positions & pending orders",
            ["chartSettings.candleColors"]  = "Candle colors",
            ["chartSettings.bullish"]       = "Bullish",
            ["chartSettings.bearish"]       = "Bearish",
        },
        ["de"] = new()
        {
            // == Vorlagen ===================================================
            ["chart.templates.title"]          = "Vorlagen",
            ["chart.templates.save"]           = "Aktuellen Chart als Vorlage speichern",
            ["chart.templates.saveBtn"]        = "Speichern",
            ["chart.templates.namePlaceholder"] = "Vorlagenname",
            ["chart.templates.apply"]          = "Vorlage anwenden",
            ["chart.templates.delete"]         = "Vorlage löschen",
            ["chart.templates.confirmDelete"]  = "Zum Löschen erneut tippen",
            ["chart.templates.empty"]          = "Keine gespeicherten Vorlagen",

            // == Chart-Einstellungen ========================================
            ["chartSettings.title"]         = "Chart-Einstellungen",
            ["chartSettings.elements"]      = "Chart-Elemente",
            ["chartSettings.grid"]          = "Raster",
            ["chartSettings.orderLines"]    = "Orderlinien",
            ["chartSettings.lastPriceLine"] = "Linie des letzten Kurses",
            ["chartSettings.positionsPending"] = "Offene Positionen & Pending-Orders",
            ["chartSettings.candleColors"]  = "Kerzenfarben",
            ["chartSettings.bullish"]       = "Steigend",
            ["chartSettings.bearish"]       = "Fallend",
        },
        ["es"] = new()
        {
            // == Plantillas =================================================
            ["chart.templates.title"]          = "Plantillas",
            ["chart.templates.save"]           = "Guardar el gráfico actual como plantilla",
            ["chart.templates.saveBtn"]        = "Guardar",
            ["chart.templates.namePlaceholder"] = "Nombre de la plantilla",
            ["chart.templates.apply"]          = "Aplicar plantilla",
            ["chart.templates.delete"]         = "Eliminar plantilla",
            ["chart.templates.confirmDelete"]  = "Toca de nuevo para eliminar",
            ["chart.templates.empty"]          = "No hay plantillas guardadas",

            // == Ajustes del gráfico ========================================
            ["chartSettings.title"]         = "Ajustes del gráfico",
            ["chartSettings.elements"]      = "Elementos del gráfico",
            ["chartSettings.grid"]          = "Cuadrícula",
            ["chartSettings.orderLines"]    = "Líneas de órdenes",
            ["chartSettings.lastPriceLine"] = "Línea del último precio",
            ["chartSettings.positionsPending"] = "Posiciones abiertas y órdenes pendientes",
            ["chartSettings.candleColors"]  = "Colores de velas",
            ["chartSettings.bullish"]       = "Alcista",
            ["chartSettings.bearish"]       = "Bajista",
        },
        ["pt"] = new()
        {
            // == Modelos ====================================================
            ["chart.templates.title"]          = "Modelos",
            ["chart.templates.save"]           = "Salvar gráfico atual como modelo",
            ["chart.templates.saveBtn"]        = "Salvar",
            ["chart.templates.namePlaceholder"] = "Nome do modelo",
            ["chart.templates.apply"]          = "Aplicar modelo",
            ["chart.templates.delete"]         = "Excluir modelo",
            ["chart.templates.confirmDelete"]  = "Toque novamente para excluir",
            ["chart.templates.empty"]          = "Nenhum modelo salvo",

            // == Configurações do gráfico ===================================
            ["chartSettings.title"]         = "Configurações do gráfico",
            ["chartSettings.elements"]      = "Elementos do gráfico",
            ["chartSettings.grid"]          = "Grade",
            ["chartSettings.orderLines"]    = "Linhas de ordens",
            ["chartSettings.lastPriceLine"] = "Linha do último preço",
            ["chartSettings.positionsPending"] = "Posições abertas e ordens pendentes",
            ["chartSettings.candleColors"]  = "Cores dos candles",
            ["chartSettings.bullish"]       = "Alta",
            ["chartSettings.bearish"]       = "Baixa",
        },
        ["ru"] = new()
        {
            // == Шаблоны ====================================================
            ["chart.templates.title"]          = "Шаблоны",
            ["chart.templates.save"]           = "Сохранить текущий график как шаблон",
            ["chart.templates.saveBtn"]        = "Сохранить",
            ["chart.templates.namePlaceholder"] = "Название шаблона",
            ["chart.templates.apply"]          = "Применить шаблон",
            ["chart.templates.delete"]         = "Удалить шаблон",
            ["chart.templates.confirmDelete"]  = "Нажмите ещё раз для удаления",
            ["chart.templates.empty"]          = "Нет сохранённых шаблонов",

            // == Настройки графика ==========================================
            ["chartSettings.title"]         = "Настройки графика",
            ["chartSettings.elements"]      = "Элементы графика",
            ["chartSettings.grid"]          = "Сетка",
            ["chartSettings.orderLines"]    = "Линии ордеров",
            ["chartSettings.lastPriceLine"] = "Линия последней цены",
            ["chartSettings.positionsPending"] = "Открытые позиции и отложенные ордера",
            ["chartSettings.candleColors"]  = "Цвета свечей",
            ["chartSettings.bullish"]       = "Растущая",
            ["chartSettings.bearish"]       = "Падающая",
        },
        ["zh"] = new()
        {
            // == 模板 ========================================================
            ["chart.templates.title"]          = "模板",
            ["chart.templates.save"]           = "将当前图表另存为模板",
            ["chart.templates.saveBtn"]        = "保存",
            ["chart.templates.namePlaceholder"] = "模板名称",
            ["chart.templates.apply"]          = "应用模板",
            ["chart.templates.delete"]         = "删除模板",
            ["chart.templates.confirmDelete"]  = "再次点击以删除",
            ["chart.templates.empty"]          = "没有已保存的模板",

            // == 图表设置 ====================================================
            ["chartSettings.title"]         = "图表设置",
            ["chartSettings.elements"]      = "图表元素",
            ["chartSettings.grid"]          = "网格",
            ["chartSettings.orderLines"]    = "订单线",
            ["chartSettings.lastPriceLine"] = "最新价格线",
            ["chartSettings.positionsPending"] = "持仓与挂单",
            ["chartSettings.candleColors"]  = "K线颜色",
            ["chartSettings.bullish"]       = "上涨",
            ["chartSettings.bearish"]       = "下跌",
        },
        ["hi"] = new()
        {
            // == टेम्पलेट ====================================================
            ["chart.templates.title"]          = "टेम्पलेट",
            ["chart.templates.save"]           = "वर्तमान चार्ट को टेम्पलेट के रूप में सहेजें",
            ["chart.templates.saveBtn"]        = "सहेजें",
            ["chart.templates.namePlaceholder"] = "टेम्पलेट का नाम",
            ["chart.templates.apply"]          = "टेम्पलेट लागू करें",
            ["chart.templates.delete"]         = "टेम्पलेट हटाएँ",
            ["chart.templates.confirmDelete"]  = "हटाने के लिए फिर से टैप करें",
            ["chart.templates.empty"]          = "कोई सहेजा गया टेम्पलेट नहीं",

            // == चार्ट सेटिंग्स ==============================================
            ["chartSettings.title"]         = "चार्ट सेटिंग्स",
            ["chartSettings.elements"]      = "चार्ट तत्व",
            ["chartSettings.grid"]          = "ग्रिड",
            ["chartSettings.orderLines"]    = "ऑर्डर लाइनें",
            ["chartSettings.lastPriceLine"] = "अंतिम मूल्य रेखा",
            ["chartSettings.positionsPending"] = "खुली पोज़ीशन और पेंडिंग ऑर्डर",
            ["chartSettings.candleColors"]  = "कैंडल रंग",
            ["chartSettings.bullish"]       = "तेज़ी",
            ["chartSettings.bearish"]       = "मंदी",
        },
        ["ar"] = new()
        {
            // == القوالب =====================================================
            ["chart.templates.title"]          = "القوالب",
            ["chart.templates.save"]           = "حفظ الرسم البياني الحالي كقالب",
            ["chart.templates.saveBtn"]        = "حفظ",
            ["chart.templates.namePlaceholder"] = "اسم القالب",
            ["chart.templates.apply"]          = "تطبيق القالب",
            ["chart.templates.delete"]         = "حذف القالب",
            ["chart.templates.confirmDelete"]  = "انقر مرة أخرى للحذف",
            ["chart.templates.empty"]          = "لا توجد قوالب محفوظة",

            // == إعدادات الرسم ===============================================
            ["chartSettings.title"]         = "إعدادات الرسم",
            ["chartSettings.elements"]      = "عناصر الرسم",
            ["chartSettings.grid"]          = "الشبكة",
            ["chartSettings.orderLines"]    = "خطوط الأوامر",
            ["chartSettings.lastPriceLine"] = "خط آخر سعر",
            ["chartSettings.positionsPending"] = "الصفقات المفتوحة والأوامر المعلّقة",
            ["chartSettings.candleColors"]  = "ألوان الشموع",
            ["chartSettings.bullish"]       = "صاعدة",
            ["chartSettings.bearish"]       = "هابطة",
        },
        ["fa"] = new()
        {
            // == الگوها ======================================================
            ["chart.templates.title"]          = "الگوها",
            ["chart.templates.save"]           = "ذخیره نمودار فعلی به\u200Cعنوان الگو",
            ["chart.templates.saveBtn"]        = "ذخیره",
            ["chart.templates.namePlaceholder"] = "نام الگو",
            ["chart.templates.apply"]          = "اعمال الگو",
            ["chart.templates.delete"]         = "حذف الگو",
            ["chart.templates.confirmDelete"]  = "برای حذف دوباره ضربه بزنید",
            ["chart.templates.empty"]          = "الگوی ذخیره\u200Cشده\u200Cای وجود ندارد",

            // == تنظیمات نمودار ==============================================
            ["chartSettings.title"]         = "تنظیمات نمودار",
            ["chartSettings.elements"]      = "اجزای نمودار",
            ["chartSettings.grid"]          = "شبکه",
            ["chartSettings.orderLines"]    = "خطوط سفارش",
            ["chartSettings.lastPriceLine"] = "خط آخرین قیمت",
            ["chartSettings.positionsPending"] = "موقعیت\u200Cهای باز و سفارش\u200Cهای معلق",
            ["chartSettings.candleColors"]  = "رنگ کندل\u200Cها",
            ["chartSettings.bullish"]       = "صعودی",
            ["chartSettings.bearish"]       = "نزولی",
        },
        ["ur"] = new()
        {
            // == ٹیمپلیٹس ====================================================
            ["chart.templates.title"]          = "ٹیمپلیٹس",
            ["chart.templates.save"]           = "موجودہ چارٹ کو ٹیمپلیٹ کے طور پر محفوظ کریں",
            ["chart.templates.saveBtn"]        = "محفوظ کریں",
            ["chart.templates.namePlaceholder"] = "ٹیمپلیٹ کا نام",
            ["chart.templates.apply"]          = "ٹیمپلیٹ لاگو کریں",
            ["chart.templates.delete"]         = "ٹیمپلیٹ حذف کریں",
            ["chart.templates.confirmDelete"]  = "حذف کرنے کے لیے دوبارہ ٹیپ کریں",
            ["chart.templates.empty"]          = "کوئی محفوظ شدہ ٹیمپلیٹ نہیں",

            // == چارٹ ترتیبات ==============================================
            ["chartSettings.title"]         = "چارٹ ترتیبات",
            ["chartSettings.elements"]      = "چارٹ عناصر",
            ["chartSettings.grid"]          = "گرڈ",
            ["chartSettings.orderLines"]    = "آرڈر لائنیں",
            ["chartSettings.lastPriceLine"] = "آخری قیمت کی لائن",
            ["chartSettings.positionsPending"] = "کھلی پوزیشنز اور زیرِ التوا آرڈرز",
            ["chartSettings.candleColors"]  = "کینڈل رنگ",
            ["chartSettings.bullish"]       = "تیزی",
            ["chartSettings.bearish"]       = "مندی",
        },
        ["vi"] = new()
        {
            // == Mẫu =========================================================
            ["chart.templates.title"]          = "Mẫu",
            ["chart.templates.save"]           = "Lưu biểu đồ hiện tại thành mẫu",
            ["chart.templates.saveBtn"]        = "Lưu",
            ["chart.templates.namePlaceholder"] = "Tên mẫu",
            ["chart.templates.apply"]          = "Áp dụng mẫu",
            ["chart.templates.delete"]         = "Xóa mẫu",
            ["chart.templates.confirmDelete"]  = "Nhấn lần nữa để xóa",
            ["chart.templates.empty"]          = "Chưa có mẫu nào được lưu",

            // == Cài đặt biểu đồ =============================================
            ["chartSettings.title"]         = "Cài đặt biểu đồ",
            ["chartSettings.elements"]      = "Thành phần biểu đồ",
            ["chartSettings.grid"]          = "Lưới",
            ["chartSettings.orderLines"]    = "Đường lệnh",
            ["chartSettings.lastPriceLine"] = "Đường giá cuối",
            ["chartSettings.positionsPending"] = "Vị thế mở & lệnh chờ",
            ["chartSettings.candleColors"]  = "Màu nến",
            ["chartSettings.bullish"]       = "Tăng",
            ["chartSettings.bearish"]       = "Giảm",
        },
        ["ka"] = new()
        {
            // == შაბლონები ===================================================
            ["chart.templates.title"]          = "შაბლონები",
            ["chart.templates.save"]           = "მიმდინარე გრაფიკის შაბლონად შენახვა",
            ["chart.templates.saveBtn"]        = "შენახვა",
            ["chart.templates.namePlaceholder"] = "შაბლონის სახელი",
            ["chart.templates.apply"]          = "შაბლონის გამოყენება",
            ["chart.templates.delete"]         = "შაბლონის წაშლა",
            ["chart.templates.confirmDelete"]  = "წასაშლელად შეეხეთ ხელახლა",
            ["chart.templates.empty"]          = "შენახული შაბლონები არ არის",

            // == გრაფიკის პარამეტრები ======================================
            ["chartSettings.title"]         = "გრაფიკის პარამეტრები",
            ["chartSettings.elements"]      = "გრაფიკის ელემენტები",
            ["chartSettings.grid"]          = "ბადე",
            ["chartSettings.orderLines"]    = "ორდერების ხაზები",
            ["chartSettings.lastPriceLine"] = "ბოლო ფასის ხაზი",
            ["chartSettings.positionsPending"] = "ღია პოზიციები და მოლოდინის ორდერები",
            ["chartSettings.candleColors"]  = "სანთლების ფერები",
            ["chartSettings.bullish"]       = "მზარდი",
            ["chartSettings.bearish"]       = "კლებადი",
        },
    });
}
