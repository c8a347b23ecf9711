/*
 * Provides one fixed list of short German nouns as a single static array, with no methods or logic
 * around it. The whole file is this data. Every reader gets the same array instance, and nothing
 * here picks words, checks them or changes them.
 */
namespace AlroVan.Kern;

/// Kurze deutsche Woerter, ausschliesslich Kleinbuchstaben, ohne Zahlen und Sonderzeichen.
public static class Woerter
{
    /// <summary>
    /// static readonly only stops the field from being reassigned. Elements can still be
    /// overwritten, and a write would then show up for every reader. The list is not sorted as a
    /// whole ("zwiebel" is followed by "abfahrt"), so a lookup has to scan it rather than
    /// binary-search it. Entries range from three letters ("axt", "reh") to nine ("marmelade"), and
    /// are spelled without ß, as in "strasse". Nothing here rejects a duplicate, so check for an
    /// existing entry before adding a word.
    /// </summary>
    public static readonly string[] Liste = {
        "abend","adler","affe","ahorn","akte","alarm","albe","alpen","ameise","amsel","anker","apfel","april","arena","arm","armband",
        "arzt","asche","ast","atem","atlas","auge","august","auto","axt","bach","backe","bad","bagger","bahn","balken","ball","ballon",
        "banane","band","bank","bar","bart","bauer","baum","becher","beere","beet","beil","bein","berg","besen","bett","beule","beutel","biber",
        "biene","bier","bild","birne","blatt","blech","blei","blitz","block","blume","bluse","boden","bogen","bohne","boje","boot","bord",
        "borke","bote","brett","brief","brille","brot","brunnen","brust","buch","bude","bulle","bund","burg","busch","butter","chor","clown",
        "computer","dach","dachs","dackel","dame","damm","dampf","datum","daumen","decke","deckel","degen","deich","delfin","dichter","diele",
        "ding","distel","docht","dohle","dom","donner","dorf","dorn","dose","drache","draht","dreieck","drossel","duft","dusche","ebene","echo",
        "ecke","efeu","egel","ehre","eiche","eimer","eis","eisen","elch","elefant","elster","ende","engel","ente","erbse","erde","ernte","esel",
        "eule","fabel","faden","fahne","falke","falter","farbe","farn","fass","faust","feder","fee","fehler","feier","feige","feld","fell","felsen",
        "fenster","ferien","ferse","fest","feuer","fichte","fieber","figur","film","filter","finger","fink","firma","fisch","flagge","flamme",
        "flasche","fleck","fliege","flocke","floh","flosse","flur","fluss","flut","fohlen","folie","form","foto","frage","frosch","frucht","fuchs",
        "funke","furche","gabel","gans","garten","gasse","gast","geige","geld","gerste","giebel","gipfel","gitter","glanz","glas","glocke","gold",
        "golf","gras","grat","griff","grube","gruft","gurke","gurt","hafen","hafer","hagel","hahn","haken","halle","hals","hammer","hand","hang","harfe",
        "hase","haube","haufen","haus","haut","hecht","hecke","hefe","heft","heide","held","helm","hemd","henne","herbst","herd","herz","heu","hexe","himmel",
        "hirsch","hirte","hitze","hobel","hof","hose","hotel","huhn","hummel","hund","hut","igel","insel","jacke","jaguar","jahr","januar","joghurt","juli",
        "juni","jurte","kabel","kaffee","kahn","kajak","kakao","kaktus","kalb","kamel","kamin","kamm","kanal","kanne","kante","kappe","karte","kasse","kasten",
        "kater","katze","kegel","keks","keller","kerze","kessel","kette","kiefer","kiesel","kind","kino","kirche","kirsche","kiste","kittel","klee","kleid",
        "klinke","knopf","koch","koffer","kohl","komet","kopf","korb","korn","krabbe","kraft","kragen","kran","kranich","krebs","kreide","kreis","kreuz","krone",
        "kuchen","kugel","kunst","kupfer","kurve","lachs","lager","laken","lampe","land","lanze","lappen","larve","laterne","laub","lauch","laune","leder",
        "leiter","lerche","licht","lied","linde","linie","lippe","liste","loch","lohn","lotse","luchs","luft","lupe","magen","mai","mais","mantel","mappe",
        "marder","markt","marmor","maske","mast","matte","mauer","maus","meer","mehl","meise","melone","messer","metall","miete","milch","minze","mittag",
        "mohn","mond","moor","moos","motor","mulde","muschel","museum","mutter","nabel","nacht","nadel","nagel","name","narbe","nase","natter","nebel","nest",
        "netz","nudel","nuss","oase","obst","ofen","ohr","oktober","olive","oma","onkel","opa","orgel","ort","otter","paddel","paket","palme","panne",
        "papier","pappe","park","pass","pause","pech","pedal","pelz","perle","pfad","pfanne","pfau","pfeffer","pfeife","pferd","pflanze","pflaume","pfote",
        "pilot","pilz","pinsel","pirat","piste","planet","platte","platz","polster","pony","posten","preis","presse","prinz","puder","pudel","pulver","puma",
        "punkt","puppe","quark","quelle","rabe","rad","rahmen","rakete","rand","rasen","rasse","raupe","reh","reifen","reis","rettich","riegel","riese","rind",
        "ring","rinne","rippe","robbe","rock","roggen","rolle","rose","rost","rubin","ruder","ruhe","rumpf","saal","saat","sache","sack","saft","sage",
        "sahne","salat","salbe","salz","samen","sand","sardine","sattel","satz","schaf","schal","schale","schatz","schaum","schere","schiff","schild","schilf",
        "schirm","schlamm","schloss","schnee","schraube","schrank","schuh","schule","schwan","see","segel","seife","seil","seite","sekt","sessel","sichel",
        "sieb","silber","sirup","socke","sofa","sohle","sommer","sonne","spaten","spatz","speck","spiegel","spiel","spinne","spitze","sport","sprung","spur",
        "stadt","stahl","stall","stamm","stange","stapel","stein","stern","stiefel","stier","stift","stirn","stock","stoff","storch","strand","strauch","strasse",
        "strom","stuhl","sturm","sumpf","suppe","tabak","tafel","tag","takt","tal","tanne","tante","tanz","tasche","tasse","tatze","taube","tau","teich","teig",
        "teller","tempel","tennis","teppich","test","tiger","tinte","tisch","titel","tochter","tomate","topf","tor","torte","traum","treppe","trommel","truhe","tuch",
        "tulpe","tunnel","turm","ufer","uhr","ulme","umhang","unke","urlaub","vase","vater","veilchen","vogel","vulkan","waage","wabe","wache","wade","waffel",
        "wagen","wal","wald","walze","wand","wanne","warze","wasser","watte","weber","wecker","weg","weide","wein","weizen","welle","welt","wespe","weste",
        "wetter","wiege","wiese","wild","wind","winkel","winter","wolf","wolke","wolle","wort","wunder","wurm","wurst","wurzel","zahl","zahn","zange","zapfen",
        "zaun","zebra","zecke","zehe","zeit","zelt","zettel","ziege","ziegel","zimmer","zimt","zinn","zirkus","zitrone","zoll","zucker","zug","zunge","zweig",
        "zwerg","zwiebel","abfahrt","ackerland","ahle","anorak","apotheke","ballett","barren","beton","bilanz","bistro","blende","boxer","brezel","bronze","bucht",
        "dattel","diamant","dosis","drehung","eingang","elfe","energie","entwurf","fackel","faser","flugzeug","forelle","fracht","frieden","gabelung","gebirge",
        "gelee","gemse","gewitter","glut","granit","gulasch","hering","honig","horizont","hummer","kalender","kanu","kapelle","karpfen","kastanie","kehle",
        "kerbe","klippe","koralle","kompass","kurbel","lawine","leopard","libelle","limette","locke","lunge","magnet","makrele","mandel","marmelade","matrose",
        "meteor","mixer","modell","monat","mosaik","nashorn","nelke","notiz","ozean","pagode","panda","papagei","parade","pelikan","pinguin","pirol","pokal","pollen",
        "portal","pracht","pyramide","radio","rampe","regal","regen","reise","rezept","rinde","rodel","ruine","safari","salbei","sandale","saturn","schach","schatten",
        "schleuse","schnabel","senf","sonate","spargel","sphinx","stempel","stollen","sultan","tabelle","taler","teekanne","teleskop","terrasse","theater","tombola","trapez",
        "tresor","trichter","tukan","turban","umschlag","ventil","veranda","vitrine","waben","wachtel","walnuss","wanze","weiher","wichtel","windel","wirbel","zander","zebu",
        "zeder","zinne","zitrus","zypresse",
        "anfang","bauch","bilder","blase","bolzen","dampfer","delle","deponie","dreirad","ehrgeiz","einhorn","fahrrad","falte","flaute","fremde","gabe","garbe","gaukler","gerade",
        "gondel","graben","gummi","haarband","handtuch","hantel","harke","hebel","hirse","hocker","horn","hupe","joker","kabine","kaiser","kanzel","karren","kassette","kiosk",
        "klavier","kloster","knoten","kobold","kohle","kokos","konzert","koppel","kordel","kosmos","kuppel","kutsche","laden","lamm","leiste","lineal","lotto","lupine","magie",
        "manege","mantra","markise","matratze","mauser","meister","milan","moped","muffin","muster","nachbar","nordpol","ostsee","pantoffel","parfum","pastete","pinzette","plakat",
        "plane","planke","pollux","posaune","pumpe","quader","rassel","rebe","reling","ritter","roller","rucksack","sahara","saline","sauna","schablone","schaukel","schlitten",
        "schnur","schublade","senke","sirene","skizze","sockel","sonde","spange","speer","sprudel","spule","stab","staffel","steg","stelze","strudel","tablett","tacho","talar",
        "tapete","tempo","tenor","thron","tiegel","timer","tonne","trog","tupfer","turbo","umweg","vorhang","wachs","wagenrad","walross","wappen","weiche","wimpel","wippe",
        "zacke","zeiger","zinke","zither","zuber","zylinder"
    };
}
