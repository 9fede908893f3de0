/*
 * Supplies translated text for three service-status notices: a suspended service, an expired
 * subscription, and a feature outside the broker's current plan. Each notice has a title and a
 * message, except the feature notice, which has a message only. The text comes in twelve languages
 * and is handed to Loc.Register as a single nested table when the module loads. The table maps a
 * language code to a second map from message key to display text. The using directive is what
 * brings ModuleInitializer into scope.
 */
using System.Runtime.CompilerServices;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Static container that holds nothing but the initializer. Each of its twelve language tables
/// carries the same five hubLic keys. A key added to one table should therefore be added to all of
/// them, and a new language needs all five. How Loc treats a key missing from one language is
/// decided in Loc, not here.
/// </summary>
internal static class LocHub
{
    /// <summary>
    /// The runtime calls a module initializer once, before code in this assembly first uses the
    /// assembly's types, so these strings are registered without any explicit call. The language
    /// requires such a method to be static, parameterless, void-returning, not generic, and
    /// reachable from the module; making Init private or giving it a parameter breaks the build.
    /// The outer new() takes its type from Register's parameter. Each ["code"] = new() { ... }
    /// entry is an index initializer that assigns through the indexer, so the table is built in one
    /// expression and passed whole.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => Loc.Register(new()
    {
        ["en"] = new()
        {
            ["hubLic.suspendedTitle"] = "Service suspended",
            ["hubLic.expiredTitle"] = "Subscription expired",
            ["hubLic.suspendedMsg"] = "Trading services for this platform are temporarily suspended. Please contact your broker for details.",
            ["hubLic.expiredMsg"] = "The platform subscription has expired. Trading services will resume once it is renewed — please contact your broker.",
            ["hubLic.featureOff"] = "This feature is not part of your broker's current service plan. Please contact your broker for details.",
        },
        ["de"] = new()
        {
            ["hubLic.suspendedTitle"] = "Dienst ausgesetzt",
            ["hubLic.expiredTitle"] = "Abonnement abgelaufen",
            ["hubLic.suspendedMsg"] = "Die Handelsdienste dieser Plattform sind vorübergehend ausgesetzt. Bitte wenden Sie sich für Einzelheiten an Ihren Broker.",
            ["hubLic.expiredMsg"] = "Das Plattform-Abonnement ist abgelaufen. Die Handelsdienste werden nach der Verlängerung fortgesetzt — bitte wenden Sie sich an Ihren Broker.",
            ["hubLic.featureOff"] = "Diese Funktion ist im aktuellen Leistungsplan Ihres Brokers nicht enthalten. Bitte wenden Sie sich für Einzelheiten an Ihren Broker.",
        },
        ["es"] = new()
        {
            ["hubLic.suspendedTitle"] = "Servicio suspendido",
            ["hubLic.expiredTitle"] = "Suscripción vencida",
            ["hubLic.suspendedMsg"] = "Los servicios de trading de esta plataforma están suspendidos temporalmente. Póngase en contacto con su bróker para más detalles.",
            ["hubLic.expiredMsg"] = "La suscripción de la plataforma ha vencido. Los servicios de trading se reanudarán cuando se renueve — póngase en contacto con su bróker.",
            ["hubLic.featureOff"] = "Esta función no forma parte del plan de servicio actual de su bróker. Póngase en contacto con su bróker para más detalles.",
        },
        ["pt"] = new()
        {
            ["hubLic.suspendedTitle"] = "Serviço suspenso",
            ["hubLic.expiredTitle"] = "Assinatura expirada",
            ["hubLic.suspendedMsg"] = "Os serviços de negociação desta plataforma estão temporariamente suspensos. Entre em contato com sua corretora para mais detalhes.",
            ["hubLic.expiredMsg"] = "A assinatura da plataforma expirou. Os serviços de negociação serão retomados assim que ela for renovada — entre em contato com sua corretora.",
            ["hubLic.featureOff"] = "Este recurso não faz parte do plano de serviço atual da sua corretora. Entre em contato com sua corretora para mais detalhes.",
        },
        ["ru"] = new()
        {
            ["hubLic.suspendedTitle"] = "Обслуживание приостановлено",
            ["hubLic.expiredTitle"] = "Подписка истекла",
            ["hubLic.suspendedMsg"] = "Торговые сервисы этой платформы временно приостановлены. За подробностями обратитесь к своему брокеру.",
            ["hubLic.expiredMsg"] = "Подписка платформы истекла. Торговые сервисы возобновятся после её продления — обратитесь к своему брокеру.",
            ["hubLic.featureOff"] = "Эта функция не входит в текущий тарифный план вашего брокера. За подробностями обратитесь к своему брокеру.",
        },
        ["zh"] = new()
        {
            ["hubLic.suspendedTitle"] = "服务已暂停",
            ["hubLic.expiredTitle"] = "订阅已过期",
            ["hubLic.suspendedMsg"] = "本平台的交易服务已暂时停用。详情请联系您的经纪商。",
            ["hubLic.expiredMsg"] = "平台订阅已过期。续订后交易服务将恢复——请联系您的经纪商。",
            ["hubLic.featureOff"] = "此功能不在您经纪商当前的服务方案内。详情请联系您的经纪商。",
        },
        ["hi"] = new()
        {
            ["hubLic.suspendedTitle"] = "सेवा निलंबित",
            ["hubLic.expiredTitle"] = "सदस्यता समाप्त",
            ["hubLic.suspendedMsg"] = "इस प्लेटफ़ॉर्म की ट्रेडिंग सेवाएँ अस्थायी रूप से निलंबित हैं। विवरण के लिए कृपया अपने ब्रोकर से संपर्क करें।",
            ["hubLic.expiredMsg"] = "प्लेटफ़ॉर्म की सदस्यता समाप्त हो गई है। नवीनीकरण होते ही ट्रेडिंग सेवाएँ फिर से शुरू हो जाएँगी — कृपया अपने ब्रोकर से संपर्क करें।",
            ["hubLic.featureOff"] = "यह सुविधा आपके ब्रोकर की वर्तमान सेवा योजना में शामिल नहीं है। विवरण के लिए कृपया अपने ब्रोकर से संपर्क करें।",
        },
        ["ar"] = new()
        {
            ["hubLic.suspendedTitle"] = "الخدمة موقوفة",
            ["hubLic.expiredTitle"] = "انتهى الاشتراك",
            ["hubLic.suspendedMsg"] = "خدمات التداول على هذه المنصة موقوفة مؤقتًا. يرجى التواصل مع الوسيط الخاص بك لمعرفة التفاصيل.",
            ["hubLic.expiredMsg"] = "انتهى اشتراك المنصة. ستُستأنف خدمات التداول بعد تجديده — يرجى التواصل مع الوسيط الخاص بك.",
            ["hubLic.featureOff"] = "هذه الميزة ليست ضمن خطة الخدمة الحالية لدى وسيطك. يرجى التواصل مع الوسيط الخاص بك لمعرفة التفاصيل.",
        },
        ["fa"] = new()
        {
            ["hubLic.suspendedTitle"] = "سرویس تعلیق شده است",
            ["hubLic.expiredTitle"] = "اشتراک منقضی شده است",
            ["hubLic.suspendedMsg"] = "خدمات معاملاتی این پلتفرم موقتاً تعلیق شده است. لطفاً برای جزئیات با کارگزار خود تماس بگیرید.",
            ["hubLic.expiredMsg"] = "اشتراک پلتفرم منقضی شده است. خدمات معاملاتی پس از تمدید از سر گرفته می‌شود — لطفاً با کارگزار خود تماس بگیرید.",
            ["hubLic.featureOff"] = "این قابلیت در طرح خدمات فعلی کارگزار شما وجود ندارد. لطفاً برای جزئیات با کارگزار خود تماس بگیرید.",
        },
        ["ur"] = new()
        {
            ["hubLic.suspendedTitle"] = "سروس معطل ہے",
            ["hubLic.expiredTitle"] = "سبسکرپشن ختم ہو گئی",
            ["hubLic.suspendedMsg"] = "اس پلیٹ فارم کی ٹریڈنگ خدمات عارضی طور پر معطل ہیں۔ تفصیلات کے لیے براہِ کرم اپنے بروکر سے رابطہ کریں۔",
            ["hubLic.expiredMsg"] = "پلیٹ فارم کی سبسکرپشن ختم ہو چکی ہے۔ تجدید کے بعد ٹریڈنگ خدمات بحال ہو جائیں گی — براہِ کرم اپنے بروکر سے رابطہ کریں۔",
            ["hubLic.featureOff"] = "یہ فیچر آپ کے بروکر کے موجودہ سروس پلان میں شامل نہیں ہے۔ تفصیلات کے لیے براہِ کرم اپنے بروکر سے رابطہ کریں۔",
        },
        ["vi"] = new()
        {
            ["hubLic.suspendedTitle"] = "Dịch vụ bị tạm ngưng",
            ["hubLic.expiredTitle"] = "Gói đăng ký đã hết hạn",
            ["hubLic.suspendedMsg"] = "Dịch vụ giao dịch của nền tảng này đang tạm ngưng. Vui lòng liên hệ nhà môi giới của bạn để biết chi tiết.",
            ["hubLic.expiredMsg"] = "Gói đăng ký của nền tảng đã hết hạn. Dịch vụ giao dịch sẽ hoạt động trở lại sau khi gia hạn — vui lòng liên hệ nhà môi giới của bạn.",
            ["hubLic.featureOff"] = "Tính năng này không nằm trong gói dịch vụ hiện tại của nhà môi giới. Vui lòng liên hệ nhà môi giới của bạn để biết chi tiết.",
        },
        ["ka"] = new()
        {
            ["hubLic.suspendedTitle"] = "სერვისი შეჩერებულია",
            ["hubLic.expiredTitle"] = "გამოწერა ამოიწურა",
            ["hubLic.suspendedMsg"] = "ამ პლატფორმის სავაჭრო სერვისები დროებით შეჩერებულია. დეტალებისთვის დაუკავშირდით თქვენს ბროკერს.",
            ["hubLic.expiredMsg"] = "პლატფორმის გამოწერა ამოიწურა. სავაჭრო სერვისები განახლდება მისი განახლებისთანავე — დაუკავშირდით თქვენს ბროკერს.",
            ["hubLic.featureOff"] = "ეს ფუნქცია თქვენი ბროკერის მიმდინარე მომსახურების გეგმაში არ შედის. დეტალებისთვის დაუკავშირდით თქვენს ბროკერს.",
        },
    });
}
