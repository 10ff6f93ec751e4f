/*
 * Keeps the app's interface text in three languages and tracks which language is active. The
 * static constructor fills a key-to-row table in which each row holds the Spanish, Catalan and
 * Basque text, in the order of Codes. T picks the active column from a row, and F passes that text
 * to string.Format. Load sets the index from the saved setting or the system UI language. Set
 * stores and applies a user choice, while Override applies a choice without storing it; both can
 * raise Changed so listeners can refresh their text. Culture maps the same index to a specific
 * culture for formatting dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RallaVan
{
    // ---------------------------------------------------------------
    // App language (español, català, euskara). Translations live in
    // one table; dates follow the selected culture.
    // ---------------------------------------------------------------
    internal static class L10n
    {
        /// <summary>
        /// Position in this array is the column used in every table row and the index into Names
        /// and CultureNames, so all four must keep the same order. Entries are lowercase because
        /// IndexOf lowercases its input before searching here.
        /// </summary>
        public static readonly string[] Codes = { "es", "ca", "eu" };
        /// <summary>
        /// Display names parallel to Codes. Names[i] labels the language whose code is Codes[i].
        /// </summary>
        public static readonly string[] Names = { "Castellano", "Català", "Euskara" };

        // One specific culture per UI language, in the order of Codes.
        private static readonly string[] CultureNames = { "es-ES", "ca-ES", "eu-ES" };

        /// <summary>
        /// Column chosen by Load or Set. It starts at 0, which is Spanish, until Load runs, so T
        /// returns Spanish text if it is called earlier.
        /// </summary>
        private static int index;
        /// <summary>
        /// When it holds a value it wins over index in Index. Only Override sets it, and nothing in
        /// this class sets it back to null, so once set it keeps deciding the language.
        /// </summary>
        private static int? overrideIndex;

        // Row order follows Codes: es, ca, eu.
        private static readonly Dictionary<string, string[]> table
            = new Dictionary<string, string[]>();

        /// <summary>
        /// Raised with a null sender, because the class is static. Handlers stay subscribed for as
        /// long as they do not remove themselves, since the event is static.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// Follows Index, so it reports the overriding language when one is set, not necessarily
        /// the saved one.
        /// </summary>
        public static string Code { get { return Codes[Index]; } }
        /// <summary>
        /// Single source of the active column for Code, Culture and T. For example, with index 0
        /// and an override of 2, every lookup uses column 2 (Basque).
        /// </summary>
        private static int Index { get { return overrideIndex ?? index; } }
        /// <summary>
        /// Built from CultureNames on every read, so it always matches the current Index.
        /// GetCultureInfo returns a cached, read-only culture.
        /// </summary>
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(CultureNames[Index]); } }

        /// <summary>
        /// Runs before the first use of any static member, and after the field initializers that
        /// create table, so every row is in place before T or F can read it.
        /// </summary>
        static L10n()
        {
            // Arguments after the key must be given in Codes order: Spanish, Catalan, Basque. A
            // swap would show the wrong language without any error.
            Add("details", "Detalles", "Detalls", "Xehetasunak");
            Add("logout", "Cerrar sesión", "Tanca la sessió", "Itxi saioa");
            Add("minimize", "Minimizar", "Minimitza", "Minimizatu");
            Add("settings", "Configuración", "Configuració", "Ezarpenak");
            Add("login", "Iniciar sesión", "Inicia la sessió", "Hasi saioa");
            Add("login.busy", "Entrando...", "Entrant...", "Sartzen...");
            Add("login.user", "Correo electrónico", "Correu electrònic", "Helbide elektronikoa");
            Add("login.password", "Contraseña", "Contrasenya", "Pasahitza");
            Add("login.missing", "Introduce correo y contraseña", "Introdueix el correu i la contrasenya", "Idatzi helbidea eta pasahitza");
            Add("login.failed", "Correo o contraseña incorrectos", "Correu o contrasenya incorrectes", "Helbide edo pasahitz okerra");
            Add("net.error", "No se puede conectar con el servidor", "No es pot connectar amb el servidor", "Ezin da zerbitzariarekin konektatu");
            // {0} is filled by F. Every translation of a row must keep the same placeholder
            // numbers, or F will leave text unfilled or throw.
            Add("load.error", "No se pudieron cargar los fichajes: {0}", "No s'han pogut carregar els fitxatges: {0}", "Ezin izan dira fitxaketak kargatu: {0}");
            Add("login.prompt", "Inicia sesión para fichar", "Inicia la sessió per fitxar", "Hasi saioa fitxatzeko");
            Add("hello", "Hola, {0}", "Hola, {0}", "Kaixo, {0}");
            Add("punch", "Fichar", "Fitxar", "Fitxatu");
            Add("punch.in", "Fichar entrada", "Fitxar entrada", "Sarrera fitxatu");
            Add("punch.out", "Fichar salida", "Fitxar sortida", "Irteera fitxatu");
            Add("punched.in", "Entrada registrada a las {0}", "Entrada registrada a les {0}", "Sarrera erregistratuta: {0}");
            Add("punched.out", "Salida registrada a las {0}", "Sortida registrada a les {0}", "Irteera erregistratuta: {0}");
            Add("punch.busy", "Fichando...", "Fitxant...", "Fitxatzen...");
            Add("punch.error", "No se pudo fichar: {0}", "No s'ha pogut fitxar: {0}", "Ezin izan da fitxatu: {0}");
            // Takes two values. Each translation places {0} and {1} in its own word order, but the
            // argument numbers keep their meaning in every language.
            Add("session.working", "{0} · en jornada desde las {1}", "{0} · en jornada des de les {1}", "{0} · lanean, sarrera: {1}");
            Add("session.off", "{0} · fuera de jornada", "{0} · fora de jornada", "{0} · lanalditik kanpo");
            Add("pdf.busy", "Generando PDF de {0}...", "Generant el PDF: {0}...", "PDFa sortzen: {0}...");
            Add("pdf.saved", "Guardado {0}", "S'ha desat {0}", "{0} gorde da");
            Add("pdf.save.title", "Guardar el PDF", "Desa el PDF", "Gorde PDFa");
            // Keeps the description|pattern pair format that file dialog filters use. Each
            // translation changes only the description part, and the "|*.pdf" part must stay
            // intact.
            Add("pdf.filter", "Documento PDF (*.pdf)|*.pdf", "Document PDF (*.pdf)|*.pdf", "PDF dokumentua (*.pdf)|*.pdf");
            Add("pdf.error", "No se pudo guardar el PDF: {0}", "No s'ha pogut desar el PDF: {0}", "Ezin izan da PDFa gorde: {0}");
            Add("month", "Mes", "Mes", "Hilabetea");
            Add("year", "Año", "Any", "Urtea");
            Add("stats.hours", "Horas trabajadas", "Hores treballades", "Lan-orduak");
            Add("stats.days", "Días trabajados", "Dies treballats", "Lan-egunak");
            Add("stats.average", "Media diaria", "Mitjana diària", "Eguneko batez bestekoa");
            Add("stats.incidents", "Incidencias", "Incidències", "Gorabeherak");
            Add("cell.holiday", "fest.", "fest.", "jai.");
            Add("legend.complete", "Completa", "Completa", "Osoa");
            Add("legend.partial", "Parcial", "Parcial", "Partziala");
            Add("legend.working", "En curso", "En curs", "Abian");
            Add("legend.incident", "Incidencia", "Incidència", "Gorabehera");
            Add("legend.holiday", "Festivo", "Festiu", "Jaieguna");
            Add("punch.open", "en curso", "en curs", "abian");
            Add("punch.noout", "sin salida", "sense sortida", "irteerarik gabe");
            Add("day.complete", "Jornada completa · {0}", "Jornada completa · {0}", "Lanaldi osoa · {0}");
            // The trailing "h" sits right after {1}, so the caller supplies only the number for
            // {1}.
            Add("day.partial", "Incompleta · {0} de {1}h", "Incompleta · {0} de {1}h", "Osatu gabea · {0} / {1}h");
            Add("day.working", "En curso · {0}", "En curs · {0}", "Abian · {0}");
            Add("day.incident", "Falta fichar la salida", "Falta fitxar la sortida", "Irteera fitxatu gabe");
            Add("day.missing", "Sin fichajes", "Sense fitxatges", "Fitxaketarik ez");
            Add("day.holiday", "Festivo · {0}", "Festiu · {0}", "Jaieguna · {0}");
            Add("day.weekend", "Fin de semana", "Cap de setmana", "Asteburua");
            Add("day.pending", "Aún sin fichar hoy", "Avui encara no has fitxat", "Gaur oraindik ez duzu fitxatu");
            // Holiday keys end in two digits for the month followed by two digits for the day; for
            // example, 1225 is the twelfth month, day 25.
            Add("holiday.0101", "Año Nuevo", "Any Nou", "Urteberri eguna");
            Add("holiday.0106", "Reyes", "Reis", "Errege eguna");
            Add("holiday.0501", "Fiesta del Trabajo", "Festa del Treball", "Langileen eguna");
            Add("holiday.0624", "Sant Joan", "Sant Joan", "San Juan");
            Add("holiday.0815", "Asunción", "Assumpció", "Andre Mariaren eguna");
            Add("holiday.0911", "Diada", "Diada", "Diada");
            Add("holiday.1012", "Fiesta Nacional", "Festa Nacional", "Espainiako jai nazionala");
            Add("holiday.1101", "Todos los Santos", "Tots Sants", "Santu guztien eguna");
            Add("holiday.1206", "Constitución", "Constitució", "Konstituzio eguna");
            Add("holiday.1208", "Inmaculada", "Immaculada", "Sortzez Garbia");
            Add("holiday.1225", "Navidad", "Nadal", "Eguberri eguna");
            Add("holiday.1226", "Sant Esteve", "Sant Esteve", "San Esteban");
            Add("pdf.file", "fichajes", "fitxatges", "fitxaketak");
            Add("pdf.title", "Informe de fichajes · {0}", "Informe de fitxatges · {0}", "Fitxaketen txostena · {0}");
            // Takes two values, filled in the order given to F.
            Add("pdf.generated", "Generado el {0} a las {1} · Documento simulado", "Generat el {0} a les {1} · Document simulat", "Sortua: {0}, {1} · Dokumentu simulatua");
            Add("pdf.col.month", "Mes", "Mes", "Hilabetea");
            Add("pdf.col.hours", "Horas", "Hores", "Orduak");
            Add("pdf.col.days", "Días", "Dies", "Egunak");
            Add("pdf.col.average", "Media", "Mitjana", "Batez bestekoa");
            Add("pdf.col.day", "Día", "Dia", "Eguna");
            Add("pdf.col.punches", "Fichajes", "Fitxatges", "Fitxaketak");
            Add("pdf.col.status", "Estado", "Estat", "Egoera");
            Add("pdf.footer", "Informe generado por la app de escritorio con datos de prueba; no tiene validez.", "Informe generat per l'aplicació d'escriptori amb dades de prova; no té validesa.", "Mahaigaineko aplikazioak proba-datuekin sortutako txostena; ez du baliorik.");
            Add("tray.show", "Mostrar fecha y hora", "Mostra la data i l'hora", "Erakutsi data eta ordua");
            Add("tray.login", "Iniciar sesión...", "Inicia la sessió...", "Hasi saioa...");
            Add("tray.logout", "Cerrar sesión ({0})", "Tanca la sessió ({0})", "Itxi saioa ({0})");
            Add("tray.autostart", "Iniciar con Windows", "Inicia amb Windows", "Hasi Windowsekin");
            Add("tray.profile", "Perfil...", "Perfil...", "Profila...");
            Add("tray.settings", "Configuración...", "Configuració...", "Ezarpenak...");
            Add("tray.exit", "Salir", "Surt", "Irten");
            Add("tray.nosession", "Sin sesión", "Sense sessió", "Saiorik ez");
            Add("tray.working", "Trabajando desde las {0}", "Treballant des de les {0}", "Lanean · sarrera: {0}");
            Add("tray.off", "Fuera de jornada", "Fora de jornada", "Lanalditik kanpo");
            Add("language", "Idioma", "Idioma", "Hizkuntza");
            Add("theme", "Tema", "Tema", "Gaia");
            Add("theme.system", "Sistema", "Sistema", "Sistema");
            Add("theme.light", "Claro", "Clar", "Argia");
            Add("theme.dark", "Oscuro", "Fosc", "Iluna");
            Add("profile", "Perfil", "Perfil", "Profila");
            Add("profile.company", "Empresa", "Empresa", "Enpresa");
            Add("profile.center", "Centro", "Centre", "Zentroa");
            Add("profile.box", "Caja", "Caixa", "Kutxa");
            Add("profile.schedule", "Horario", "Horari", "Ordutegia");
            Add("profile.data", "Datos", "Dades", "Datuak");
            Add("profile.data.value", "Demo, servidor de pruebas", "Demo, servidor de proves", "Demoa, proba-zerbitzaria");
            Add("section.appearance", "Idioma y apariencia", "Idioma i aparença", "Hizkuntza eta itxura");
            Add("section.desktop", "Escritorio", "Escriptori", "Mahaigaina");
            Add("section.help", "Ayuda", "Ajuda", "Laguntza");
            Add("settings.pdf", "Carpeta de los PDF", "Carpeta dels PDF", "PDFen karpeta");
            Add("settings.pdf.title", "Carpeta que se propone al guardar un PDF", "Carpeta que es proposa en desar un PDF", "PDF bat gordetzean proposatzen den karpeta");
            Add("folder.downloads", "Descargas", "Baixades", "Deskargak");
            Add("support", "Soporte técnico", "Suport tècnic", "Laguntza teknikoa");
            Add("share", "Compartir la app", "Comparteix l'app", "Partekatu aplikazioa");
            Add("share.text", "Ficho con RallaVan desde el ordenador. Descárgala aquí: {0}", "Fitxo amb RallaVan des de l'ordinador. Descarrega-la aquí: {0}", "RallaVan-ekin fitxatzen dut ordenagailutik. Deskargatu hemen: {0}");
            Add("share.copied", "Enlace copiado al portapapeles", "Enllaç copiat al porta-retalls", "Esteka arbelean kopiatu da");
            Add("open.error", "No se ha podido abrir", "No s'ha pogut obrir", "Ezin izan da ireki");
            Add("about", "Acerca de", "Quant a", "Honi buruz");
            Add("about.text", "RallaVan es el control horario de tu empresa: ficha la entrada, las pausas y la salida desde la caja de la oficina, el ordenador, el móvil o el reloj, y consulta tus horas cuando quieras.", "RallaVan és el control horari de la teva empresa: fitxa l'entrada, les pauses i la sortida des de la caixa de l'oficina, l'ordinador, el mòbil o el rellotge, i consulta les teves hores quan vulguis.", "RallaVan zure enpresaren ordutegi-kontrola da: fitxatu sarrera, atsedenaldiak eta irteera bulegoko kutxatik, ordenagailutik, mugikorretik edo erlojutik, eta kontsultatu zure orduak nahi duzunean.");
            Add("about.web", "Web", "Web", "Webgunea");
            Add("about.mail", "Correo de soporte", "Correu de suport", "Laguntzako posta");
            Add("about.privacy", "Política de privacidad", "Política de privadesa", "Pribatutasun-politika");
            Add("about.demo", "Versión de demostración: los datos son simulados.", "Versió de demostració: les dades són simulades.", "Erakustaldiko bertsioa: datuak simulatuak dira.");
            Add("version", "Versión {0}", "Versió {0}", "{0} bertsioa");
            Add("back", "Volver", "Torna", "Itzuli");
            Add("new.ticket", "Nuevo tiquet", "Tiquet nou", "Txartel berria");
            Add("my.tickets", "Mis tiquets", "Els meus tiquets", "Nire txartelak");
            Add("no.tickets", "Todavía no has abierto ningún tiquet", "Encara no has obert cap tiquet", "Oraindik ez duzu txartelik ireki");
            Add("status.waiting", "Pendiente", "Pendent", "Zain");
            Add("status.answered", "Respondido", "Respost", "Erantzunda");
            Add("status.closed", "Resuelto", "Resolt", "Konponduta");
            Add("support.agent", "{0} · Soporte", "{0} · Suport", "{0} · Laguntza");
            Add("support.calling", "Llamando a soporte: {0}", "Trucant al suport: {0}", "Laguntzari deitzen: {0}");
            Add("support.phone.copied", "Teléfono de soporte copiado: {0}", "Telèfon de suport copiat: {0}", "Laguntzaren telefonoa kopiatu da: {0}");
            Add("a.works", "Ya funciona, gracias", "Ja funciona, gràcies", "Badabil, eskerrik asko");
            Add("a.still", "Sigue sin funcionar", "Encara no funciona", "Oraindik ez dabil");
            Add("a.call", "Llamar a soporte", "Truca al suport", "Deitu laguntzari");
            Add("agent.hours", "Lunes a viernes, de 8:00 a 18:00", "Dilluns a divendres, de 8:00 a 18:00", "Astelehenetik ostiralera, 8:00etatik 18:00etara");
            Add("agent.spec.arnau", "Cajas de pared y llaveros NFC", "Caixes de paret i clauers NFC", "Horma-kutxak eta NFC giltzatakoak");
            Add("agent.spec.biel", "App de Windows y sistemas", "App de Windows i sistemes", "Windows-eko aplikazioa eta sistemak");
            Add("agent.spec.pau", "Cuentas, horarios y empresas", "Comptes, horaris i empreses", "Kontuak, ordutegiak eta enpresak");
            Add("agent.spec.nerea", "App del móvil, reloj y tableta", "App del mòbil, rellotge i tauleta", "Mugikorreko aplikazioa, erlojua eta tableta");
            Add("agent.langs.arnau", "Castellano · Inglés", "Castellà · Anglès", "Gaztelania · Ingelesa");
            Add("agent.langs.biel", "Catalán · Castellano · Inglés", "Català · Castellà · Anglès", "Katalana · Gaztelania · Ingelesa");
            Add("agent.langs.pau", "Castellano · Catalán", "Castellà · Català", "Gaztelania · Katalana");
            Add("agent.langs.nerea", "Castellano · Catalán · Inglés", "Castellà · Català · Anglès", "Gaztelania · Katalana · Ingelesa");
            // The table has no plural rules. A count of one has its own row, agent.tickets1, so
            // the caller must choose between the two keys. help.open and help.open1 work the same
            // way.
            Add("agent.tickets", "Te ha atendido en {0} tiquets", "T'ha atès en {0} tiquets", "{0} txarteletan lagundu dizu");
            Add("agent.tickets1", "Te ha atendido en 1 tiquet", "T'ha atès en 1 tiquet", "Txartel batean lagundu dizu");
            Add("agent.close", "Cerrar", "Tanca", "Itxi");
            Add("agent.hint", "Ver la ficha de {0}", "Mostra la fitxa de {0}", "Ikusi {0}(r)en fitxa");
            Add("suggest.caption", "Respuestas sugeridas · haz clic en una para enviarla", "Respostes suggerides · fes clic en una per enviar-la", "Iradokitako erantzunak · egin klik batean bidaltzeko");
            Add("attach.size", "PDF · {0} KB", "PDF · {0} KB", "PDF · {0} KB");
            Add("attach.opening", "Descargando el PDF...", "Baixant el PDF...", "PDFa deskargatzen...");
            Add("attach.saved", "Guardado en Descargas: {0}", "Desat a Baixades: {0}", "Deskargetan gordeta: {0}");
            Add("support.unavailable", "El soporte todavía no está disponible en el servidor. Inténtalo más tarde.", "El suport encara no està disponible al servidor. Torna-ho a provar més tard.", "Laguntza oraindik ez dago erabilgarri zerbitzarian. Saiatu berriro geroago.");
            Add("help", "Ayuda", "Ajuda", "Laguntza");
            Add("help.subtitle", "¿En qué podemos ayudarte?", "En què et podem ajudar?", "Zertan lagun zaitzakegu?");
            Add("help.team", "Tu equipo de soporte, de lunes a viernes de 8:00 a 18:00", "El teu equip de suport, de dilluns a divendres de 8:00 a 18:00", "Zure laguntza-taldea, astelehenetik ostiralera 8:00etatik 18:00etara");
            Add("help.contact", "Contacto con soporte", "Contacte amb el suport", "Laguntzarekin harremanetan");
            Add("help.app", "La app", "L'app", "Aplikazioa");
            Add("help.open", "{0} abiertos", "{0} oberts", "{0} irekita");
            Add("help.open1", "1 abierto", "1 obert", "1 irekita");
            Add("support.loading", "Cargando tus tiquets...", "Carregant els teus tiquets...", "Zure txartelak kargatzen...");
            Add("you", "Tú", "Tu", "Zu");
            Add("write.reply", "Escribe una respuesta…", "Escriu una resposta…", "Idatzi erantzun bat…");
            Add("send", "Enviar", "Envia", "Bidali");
            Add("agent.typing", "{0} está escribiendo...", "{0} està escrivint...", "{0} idazten ari da...");
            Add("mark.solved", "Marcar como resuelto", "Marca'l com a resolt", "Markatu konpondutzat");
            Add("ticket.closed.hint", "Tiquet resuelto. Si vuelves a escribir, se reabre.", "Tiquet resolt. Si hi tornes a escriure, es reobre.", "Txartela konponduta dago. Berriro idazten baduzu, berriro irekiko da.");
            Add("rate.link", "Valorar la atención", "Valora l'atenció", "Baloratu arreta");
            Add("rate.title", "¿Qué tal te ha atendido {0}?", "Què tal t'ha atès {0}?", "Nola artatu zaitu {0}(e)k?");
            Add("rate.bot.title", "¿Te ha sido útil el asistente?", "T'ha estat útil l'assistent?", "Lagungarria izan zaizu laguntzailea?");
            Add("rate.comment.optional", "Comentario (opcional)", "Comentari (opcional)", "Iruzkina (aukerakoa)");
            Add("rate.comment.required", "Cuéntanos qué ha fallado (obligatorio)", "Explica'ns què ha fallat (obligatori)", "Kontatu zer ez den ondo joan (derrigorrezkoa)");
            Add("rate.send", "Enviar valoración", "Envia la valoració", "Bidali balorazioa");
            Add("rate.later", "Ahora no", "Ara no", "Orain ez");
            // The Basque text puts {1} before {0}. F("rate.star", 3, 5) gives "3 de 5" in Spanish
            // and "5-tik 3" in Basque, so callers pass the values by meaning, not by where they
            // appear on screen.
            Add("rate.star", "{0} de {1}", "{0} de {1}", "{1}-tik {0}");
            Add("rate.pick", "Elige de 1 a {0} estrellas", "Tria d'1 a {0} estrelles", "Aukeratu 1etik {0}era izar");
            Add("rate.comment.error", "Cuéntanos qué ha fallado para enviar esta valoración", "Explica'ns què ha fallat per enviar aquesta valoració", "Kontatu zer ez den ondo joan balorazio hau bidaltzeko");
            Add("rate.error", "No se pudo enviar la valoración. Inténtalo de nuevo.", "No s'ha pogut enviar la valoració. Torna-ho a provar.", "Ezin izan da balorazioa bidali. Saiatu berriro.");
            Add("previous", "Anterior", "Anterior", "Aurrekoa");
            Add("rate.thanks", "Gracias por tu valoración", "Gràcies per la teva valoració", "Eskerrik asko zure balorazioagatik");
            Add("ticket.category", "Tema", "Tema", "Arloa");
            Add("ticket.subject", "Asunto", "Assumpte", "Gaia");
            Add("ticket.subject.hint", "Resume tu consulta en una línea", "Resumeix la consulta en una línia", "Laburbildu zure kontsulta lerro batean");
            Add("ticket.message", "Consulta", "Consulta", "Kontsulta");
            Add("ticket.message.hint", "Cuéntanos qué pasa: qué día, a qué hora, desde dónde fichabas…", "Explica'ns què passa: quin dia, a quina hora, des d'on fitxaves…", "Kontatu zer gertatzen den: zein egunetan, zein ordutan, nondik fitxatzen zenuen…");
            Add("ticket.note", "Responde una persona del equipo de soporte, normalmente en menos de un día laborable.", "Respon una persona de l'equip de suport, normalment en menys d'un dia laborable.", "Laguntza-taldeko pertsona batek erantzungo dizu, normalean lanegun bat baino lehen.");
            Add("ticket.missing", "Escribe el asunto y la consulta", "Escriu l'assumpte i la consulta", "Idatzi gaia eta kontsulta");
            Add("ticket.sent", "Tiquet #{0} enviado", "Tiquet #{0} enviat", "#{0} txartela bidalita");
            Add("wizard.step", "Paso {0} de {1}", "Pas {0} de {1}", "{0}. urratsa / {1}");
            Add("wizard.q1", "¿Sobre qué es tu consulta?", "Sobre què és la teva consulta?", "Zeri buruzkoa da zure kontsulta?");
            Add("wizard.q2", "Cuéntanos qué pasa", "Explica'ns què passa", "Kontatu zer gertatzen den");
            Add("wizard.q3", "Revisa y envía", "Revisa i envia", "Berrikusi eta bidali");
            Add("next", "Siguiente", "Següent", "Hurrengoa");
            Add("edit", "Cambiar", "Canvia", "Aldatu");
            Add("attach.device", "Incluir datos del equipo", "Inclou les dades de l'equip", "Sartu ekipoaren datuak");
            Add("device.info", "{0} · RallaVan {1}", "{0} · RallaVan {1}", "{0} · RallaVan {1}");
            Add("cat.punches", "Fichajes", "Fitxatges", "Fitxaketak");
            Add("cat.account", "Cuenta y horario", "Compte i horari", "Kontua eta ordutegia");
            Add("cat.app", "App y dispositivos", "App i dispositius", "Aplikazioa eta gailuak");
            Add("cat.other", "Otro", "Altres", "Beste bat");
            Add("cat.punches.desc", "Un fichaje que falta, está mal o no se ha guardado", "Un fitxatge que falta, que està malament o que no s'ha desat", "Falta den, gaizki dagoen edo gorde ez den fitxaketa bat");
            Add("cat.account.desc", "Tu horario, tu centro o el acceso a la cuenta", "El teu horari, el teu centre o l'accés al compte", "Zure ordutegia, zure zentroa edo konturako sarbidea");
            Add("cat.app.desc", "La app, el reloj, los widgets o la caja de la oficina", "L'app, el rellotge, els widgets o la caixa de l'oficina", "Aplikazioa, erlojua, widgetak edo bulegoko kutxa");
            Add("cat.other.desc", "Cualquier otra duda o sugerencia", "Qualsevol altre dubte o suggeriment", "Beste edozein zalantza edo iradokizun");
            Add("sample1.subject", "No me aparece el fichaje de la caja", "No em surt el fitxatge de la caixa", "Kutxako fitxaketa ez zait agertzen");
            Add("sample1.q", "Ayer fiché la entrada en la caja de la oficina, pero en la app no me aparece. ¿Se ha perdido?", "Ahir vaig fitxar l'entrada a la caixa de l'oficina, però a l'app no em surt. S'ha perdut?", "Atzo bulegoko kutxan sarrera fitxatu nuen, baina aplikazioan ez zait agertzen. Galdu egin da?");
            Add("sample1.a", "Hola, soy {0}. La caja envía los fichajes cada pocos minutos y, si se queda sin conexión, los guarda y los envía al volver la red. Ya vemos tu entrada de ayer a las 8:02 en el servidor; debería aparecerte en la app. ¿Nos lo confirmas?", "Hola, soc {0}. La caixa envia els fitxatges cada pocs minuts i, si es queda sense connexió, els desa i els envia quan torna la xarxa. Ja veiem la teva entrada d'ahir a les 8:02 al servidor; t'hauria de sortir a l'app. Ens ho confirmes?", "Kaixo, {0} naiz. Kutxak minutu gutxitik behin bidaltzen ditu fitxaketak, eta konexiorik gabe geratzen bada, gorde egiten ditu eta sarea itzultzean bidaltzen ditu. Atzoko 8:02ko zure sarrera zerbitzarian ikusten dugu dagoeneko; aplikazioan agertu beharko litzaizuke. Baieztatuko diguzu?");
            Add("sample1.q2", "Sí, ya me aparece. ¡Gracias!", "Sí, ja em surt. Gràcies!", "Bai, agertzen zait orain. Eskerrik asko!");
            Add("sample2.subject", "¿Puedo fichar desde el reloj?", "Puc fitxar des del rellotge?", "Erlojutik fitxa dezaket?");
            Add("sample2.q", "¿Puedo fichar desde el reloj sin llevar el móvil encima?", "Puc fitxar des del rellotge sense portar el mòbil a sobre?", "Erlojutik fitxa dezaket mugikorra aldean eraman gabe?");
            Add("sample2.a", "Hola, soy {0}, del soporte de RallaVan. Sí: en un reloj con Wear OS (Pixel Watch, Galaxy Watch...) instala RallaVan desde Google Play en el propio reloj. Si el reloj tiene wifi o datos, puedes fichar aunque el móvil no esté cerca; los fichajes se sincronizan cuando vuelven a conectarse.", "Hola, soc {0}, del suport de RallaVan. Sí: en un rellotge amb Wear OS (Pixel Watch, Galaxy Watch...) instal·la RallaVan des de Google Play al mateix rellotge. Si el rellotge té wifi o dades, pots fitxar encara que el mòbil no sigui a prop; els fitxatges se sincronitzen quan es tornen a connectar.", "Kaixo, {0} naiz, RallaVan-en laguntza-taldekoa. Bai: Wear OS duen erloju batean (Pixel Watch, Galaxy Watch...), instalatu RallaVan Google Play-tik erlojuan bertan. Erlojuak wifia edo datuak baditu, fitxa dezakezu mugikorra gertu ez badago ere; fitxaketak berriro konektatzen direnean sinkronizatzen dira.");
            Add("shot.subject", "Falta el fichaje del viernes", "Falta el fitxatge de divendres", "Ostiraleko fitxaketa falta da");
            Add("shot.message", "El viernes fiché la salida a las 17:30 desde el ordenador, pero en el calendario sale como día incompleto.", "Divendres vaig fitxar la sortida a les 17:30 des de l'ordinador, però al calendari surt com a dia incomplet.", "Ostiralean 17:30ean fitxatu nuen irteera ordenagailutik, baina egutegian egun osatugabe gisa agertzen da.");
            Add("sample3.subject", "Cambio de horario los viernes", "Canvi d'horari els divendres", "Ostiraletako ordutegi-aldaketa");
            Add("sample3.q", "Desde este mes los viernes salgo a las 15:00. ¿Podéis cambiar mi horario para que el objetivo del viernes sea de 6 h?", "Des d'aquest mes els divendres plego a les 15:00. Podeu canviar el meu horari perquè l'objectiu del divendres sigui de 6 h?", "Hilabete honetatik aurrera, ostiraletan 15:00etan irteten naiz. Aldatu dezakezue nire ordutegia, ostiraleko helburua 6 h izan dadin?");
            Add("ad.cta", "Descubre más en rallavan.com", "Descobreix-ne més a rallavan.com", "Ezagutu gehiago rallavan.com-en");
            Add("ad.box.title", "Caja de pared RallaVan", "Caixa de paret RallaVan", "RallaVan horma-kutxa");
            // The \" escape puts a literal double quote after the 5 in every language.
            Add("ad.box.sub", "Pantalla táctil de 5\", WiFi y lector RFID", "Pantalla tàctil de 5\", WiFi i lector RFID", "5\"-ko ukipen-pantaila, WiFi eta RFID irakurgailua");
            Add("ad.box.m1", "Ficha en un segundo", "Fitxa en un segon", "Fitxatu segundo batean");
            Add("ad.box.m1s", "Acerca el llavero NFC al logo de la caja", "Apropa el clauer NFC al logotip de la caixa", "Hurbildu NFC giltzatakoa kutxaren logora");
            Add("ad.box.m2", "Al momento en tu móvil", "Al moment al teu mòbil", "Berehala zure mugikorrean");
            Add("ad.box.m2s", "Cada fichaje llega con la hora y la caja", "Cada fitxatge arriba amb l'hora i la caixa", "Fitxaketa bakoitza ordu eta kutxarekin iristen da");
            Add("ad.legal", "Registro horario legal", "Registre horari legal", "Ordutegi-erregistro legala");
            Add("ad.box.m3s", "Consulta tus horas en la caja, el móvil o el PC", "Consulta les teves hores a la caixa, al mòbil o al PC", "Kontsultatu zure orduak kutxan, mugikorrean edo PCan");
            Add("ad.box.screen", "ENTRADA REGISTRADA", "ENTRADA REGISTRADA", "SARRERA ERREGISTRATUTA");
            Add("ad.box.bubble", "Entrada registrada", "Entrada registrada", "Sarrera erregistratuta");
            Add("ad.box.place", "{0} · Caja · Recepción", "{0} · Caixa · Recepció", "{0} · Kutxa · Harrera");
            Add("ad.watch.title", "RallaVan en tu muñeca", "RallaVan al teu canell", "RallaVan zure eskumuturrean");
            Add("ad.watch.sub", "Apple Watch y relojes con Wear OS", "Apple Watch i rellotges amb Wear OS", "Apple Watch eta Wear OS duten erlojuak");
            Add("ad.watch.m1", "Pausa con un toque", "Pausa amb un toc", "Atsedenaldia ukitu batekin");
            Add("ad.watch.m1s", "Desde el reloj, sin sacar el móvil", "Des del rellotge, sense treure el mòbil", "Erlojutik, mugikorra atera gabe");
            Add("ad.watch.m2", "La jornada siempre a la vista", "La jornada sempre a la vista", "Lanaldia beti begien bistan");
            Add("ad.watch.m2s", "Contador en la app, la esfera y las complicaciones", "Comptador a l'app, l'esfera i les complicacions", "Kontagailua aplikazioan, esferan eta konplikazioetan");
            Add("ad.watch.m3", "Y vuelta al trabajo", "I tornada a la feina", "Eta lanera itzuli");
            Add("ad.watch.m3s", "Reanuda la jornada desde la muñeca", "Reprèn la jornada des del canell", "Berrekin lanaldiari eskumuturretik");
            Add("ad.tablet.title", "Tabletas y quiosco de fichaje", "Tauletes i quiosc de fitxatge", "Tabletak eta fitxaketa-kioskoa");
            Add("ad.tablet.sub", "iPad y tabletas Android, con PIN o llavero NFC", "iPad i tauletes Android, amb PIN o clauer NFC", "iPad eta Android tabletak, PINarekin edo NFC giltzatakoarekin");
            Add("ad.tablet.m1", "Un quiosco para toda la oficina", "Un quiosc per a tota l'oficina", "Kiosko bat bulego osorako");
            Add("ad.tablet.m1s", "Cada persona ficha con su llavero o su PIN", "Cada persona fitxa amb el seu clauer o el seu PIN", "Bakoitzak bere giltzatakoarekin edo PINarekin fitxatzen du");
            Add("ad.tablet.m2", "La jornada en grande en el iPad", "La jornada en gran a l'iPad", "Lanaldia handian iPadean");
            Add("ad.tablet.m2s", "Contador, calendario y estadísticas del mes", "Comptador, calendari i estadístiques del mes", "Kontagailua, egutegia eta hilabeteko estatistikak");
            Add("ad.tablet.m3s", "Todos los fichajes, en la nube y al momento", "Tots els fitxatges, al núvol i al moment", "Fitxaketa guztiak, hodeian eta berehala");
        }

        /// <summary>Formatted in the selected language.</summary>
        public static string F(string key, params object[] args)
        {
            // Looks up the text for the active language, then formats it with args. A missing key
            // is used as the format string itself. A placeholder numbered higher than the count of
            // args, or an unmatched brace in the text, makes string.Format throw FormatException.
            return string.Format(T(key), args);
        }

        /// <summary>
        /// Builds each row as a three-element array, so row[Index] in T is always in range for
        /// Index values 0 to 2.
        /// </summary>
        private static void Add(string key, string es, string ca, string eu)
        {
            // The indexer assignment replaces the row if the key was already added, so a repeated
            // key keeps only its last set of translations.
            table[key] = new[] { es, ca, eu };
        }

        /// <summary>Reads the saved language, or the system one.</summary>
        public static void Load()
        {
            // Looks up the saved language code. IndexOf returns -1 for null or for any code not in
            // Codes, which sends control to the fallback on the next line.
            var i = IndexOf(AppSettings.Read(AppSettings.LanguageValue));
            // Falls back to the system UI language. For example, a Catalan system gives "ca",
            // index 1; an English system gives "en", which is -1, and Math.Max turns that into 0,
            // Spanish.
            if (i < 0) i = Math.Max(0, IndexOf(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
            // Sets the value directly without raising Changed, so Load is meant to run before any
            // listener builds its text.
            index = i;
        }

        public static void Set(string code)
        {
            // Matching ignores case, so "CA" selects Catalan just as "ca" does.
            var i = IndexOf(code);
            // An unknown or null code leaves the setting, the index and the listeners untouched.
            if (i < 0) return;
            // Writes the normalized lowercase code from Codes, not the caller's spelling. This
            // happens before the equality check, so the choice is stored even when it matches the
            // current one.
            AppSettings.Write(AppSettings.LanguageValue, Codes[i]);
            // Compares against index, not Index. Choosing the language already saved records
            // nothing further and raises no event.
            if (i == index) return;
            // Reached only when the saved language actually changes, so repeating the same choice
            // is not tracked.
            Telemetry.Track("setting", "name", "language", "value", Codes[i]);
            // While an override is set, Index keeps returning it, so this change takes effect on
            // screen only if overrideIndex is null.
            index = i;
            // Notifies listeners after index is updated, so handlers that call T or F already see
            // the new column.
            RaiseChanged();
        }

        /// <summary>
        /// Applies a language over the saved choice without storing it.
        /// </summary>
        public static void Override(string code)
        {
            // Resolves the code the same way Set does, including case-insensitive matching.
            var i = IndexOf(code);
            // An unknown code keeps any earlier override. Nothing is written to settings, so the
            // saved choice that Load reads is untouched.
            if (i >= 0) overrideIndex = i;
            // Raised even when the code was unknown and nothing changed, so listeners refresh on
            // every call.
            RaiseChanged();
        }

        private static int IndexOf(string code)
        {
            // Returns -1 for null before calling ToLowerInvariant, which would otherwise throw on
            // a null string. Array.IndexOf also returns -1 when there is no match, so callers test
            // for a negative result.
            return code == null ? -1 : Array.IndexOf(Codes, code.ToLowerInvariant());
        }

        private static void RaiseChanged()
        {
            // Copies the delegate first, so a handler removed on another thread between the null
            // test and the call cannot leave a null to invoke.
            var changed = Changed;
            // Does nothing when there are no subscribers.
            if (changed != null) changed(null, EventArgs.Empty);
        }

        //
        // Interface text. Missing keys return the key itself.
        //
        public static string T(string key)
        {
            // Receives the row for the key, if the key exists.
            string[] row;
            // Returns the active column for a known key. An unknown key comes back unchanged,
            // which puts the key text itself on screen instead of throwing.
            return table.TryGetValue(key, out row) ? row[Index] : key;
        }
    }
}
