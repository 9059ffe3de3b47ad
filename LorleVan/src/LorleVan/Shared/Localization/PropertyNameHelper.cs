/*
 * Maps a fixed set of element property kinds to lists of candidate labels in eleven languages, and
 * matches incoming labels against those lists. GetPropertyNames picks a language in this order:
 * the argument, then the current culture code from LocalizationHelper, then "en". It returns the
 * matching row of the static table. GetPrimaryPropertyName takes the first label of that row.
 * IsPropertyNameMatch tests one label against one row, exact match first and then containment.
 * IdentifyPropertyType walks the kinds in a fixed priority order and stops at the first kind that
 * matches. The table is built once when the class is first used, and every method reads it without
 * writing to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.Localization
{
    /// <summary>
    /// 属性名称助手 - 根据语言代码动态提供本地化的属性名称
    /// </summary>
    public static class PropertyNameHelper
    {
        /// <summary>
        /// 属性类型枚举
        /// </summary>
        public enum PropertyType
        {
            /// <summary>
            /// IdentifyPropertyType keeps its own ordered copy of these members rather than
            /// iterating the enum. Adding or reordering a member here does not change
            /// identification priority by itself.
            /// </summary>
            ElementId,
            /// <summary>
            /// ElementName is checked second in IdentifyPropertyType, and its English row holds the
            /// bare word "Name". Through containment, any English label with "name" in it stops
            /// here first. "Layer Name", "Family Name", "Material Name", "Workset Name", "Type
            /// Name" and "Source Filename" all resolve to ElementName. The type the label seems to
            /// describe is never reached.
            /// </summary>
            ElementName,
            /// <summary>
            /// The English row has "Category". Discipline's English row also lists "Category", but
            /// ElementCategory comes earlier in the identification order. So a label equal to or
            /// containing "Category" resolves here and never to Discipline.
            /// </summary>
            ElementCategory,
            /// <summary>
            /// The English row includes "Family and Type", which is also FamilyAndType's first
            /// English label. Because ElementType is checked earlier, "Family and Type" and
            /// "Family: Type" resolve to ElementType by exact and containment match respectively.
            /// </summary>
            ElementType,
            /// <summary>
            /// Matching uses containment, so a label only needs the entry as a substring. "Item"
            /// inside a longer English label is enough to pick this type once the earlier types
            /// have failed.
            /// </summary>
            ElementItem,
            /// <summary>
            /// Some rows share words with Layer. "Ebene" is the first label of both Level and Layer
            /// in "de". "Уровень" in "ru" and "Livello" in "it" appear in both rows too. Level is
            /// checked before Layer, so these shared labels always identify as Level.
            /// </summary>
            Level,
            /// <summary>
            /// In "de" this row starts with the same word as Level. Its second entry "Ebenenname"
            /// also contains "name", so during identification it resolves to ElementName before
            /// Layer is tried.
            /// </summary>
            Layer,
            /// <summary>
            /// Only labels that escape the earlier English "Category" test can reach this type. For
            /// example, "System Classification" passes every earlier row and matches here exactly.
            /// </summary>
            Discipline,
            /// <summary>
            /// An English label of exactly "Family" reaches this type, because no earlier English
            /// entry is contained in it. "Family Name" does not, since it contains "Name" and stops
            /// at ElementName.
            /// </summary>
            Family,
            /// <summary>
            /// In English, all three labels of this row resolve to earlier types during
            /// identification. "Family and Type" and "Family: Type" go to ElementType, and "Type
            /// Name" goes to ElementName. This type is returned only for labels that slip past
            /// those rows.
            /// </summary>
            FamilyAndType,
            /// <summary>
            /// "Material" and "Structural Material" contain none of the earlier English entries, so
            /// they identify here. "Material Name" goes to ElementName instead.
            /// </summary>
            Material,
            /// <summary>
            /// The identification order puts this type after Material. A label containing both a
            /// material entry and a workset entry resolves to Material.
            /// </summary>
            Workset,
            /// <summary>
            /// The English row lists "Phase" last, but order inside a row only affects which label
            /// GetPrimaryPropertyName returns. Here that is "Phase Created", not "Phase".
            /// </summary>
            Phase,
            /// <summary>
            /// The English ElementId row contains "ID", and containment ignores case. So
            /// "UniqueId", "Unique Id" and "GUID" all contain "id" and resolve to ElementId first.
            /// The same test sends unrelated labels such as "Width" to ElementId. Only an explicit
            /// IsPropertyNameMatch call with this type reaches this row's labels directly.
            /// </summary>
            UniqueId,
            /// <summary>
            /// "Mark" and "Assembly Mark" contain no earlier English entry, so they identify here.
            /// Any label that also contains "id", "name", "type" or another earlier word is claimed
            /// by that earlier type.
            /// </summary>
            Mark,
            /// <summary>
            /// The Korean row starts with "설명", and "zh-cn" uses "说明" as its third entry. The
            /// primary label and the match set therefore differ in word choice between languages,
            /// though both are still "Comments" entries.
            /// </summary>
            Comments,
            /// <summary>
            /// Every English label in this row contains "name" in some casing, so
            /// IdentifyPropertyType returns ElementName for each of them. FileName can only be
            /// confirmed through IsPropertyNameMatch with this type given.
            /// </summary>
            FileName,
            /// <summary>
            /// This is last in the identification order, so it is returned only when all seventeen
            /// other types fail. "Source File" and "Source" reach it. "Source Filename" does not,
            /// because it contains "name".
            /// </summary>
            SourceFile
        }

        /// <summary>
        /// 属性名称映射字典
        /// </summary>
        private static readonly Dictionary<string, Dictionary<PropertyType, string[]>> PropertyMappings =
            new Dictionary<string, Dictionary<PropertyType, string[]>>
            {
                // 英文 (en)
                ["en"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "Element ID", "ID", "ElementId", "Element Id" },
                    [PropertyType.ElementName] = new[] { "Name", "Element Name", "ElementName" },
                    [PropertyType.ElementCategory] = new[] { "Category", "Element Category", "ElementCategory" },
                    [PropertyType.ElementType] = new[] { "Type", "Element Type", "ElementType", "Family and Type" },
                    [PropertyType.ElementItem] = new[] { "Item", "Element Item", "ElementItem" },
                    [PropertyType.Level] = new[] { "Level", "Reference Level", "Base Level", "Top Level" },
                    [PropertyType.Layer] = new[] { "Layer", "Layer Name" },
                    [PropertyType.Discipline] = new[] { "Discipline", "Category", "System Classification" },
                    [PropertyType.Family] = new[] { "Family", "Family Name", "Type Family" },
                    [PropertyType.FamilyAndType] = new[] { "Family and Type", "Family: Type", "Type Name" },
                    [PropertyType.Material] = new[] { "Material", "Material Name", "Structural Material" },
                    [PropertyType.Workset] = new[] { "Workset", "Workset Name" },
                    [PropertyType.Phase] = new[] { "Phase Created", "Phase Demolished", "Phase" },
                    [PropertyType.UniqueId] = new[] { "UniqueId", "Unique Id", "GUID" },
                    [PropertyType.Mark] = new[] { "Mark", "Assembly Mark", "Piece Mark" },
                    [PropertyType.Comments] = new[] { "Comments", "Comment", "Description" },
                    [PropertyType.FileName] = new[] { "FileName", "File Name", "Filename" },
                    [PropertyType.SourceFile] = new[] { "Source File", "Source", "Source Filename", "File" }
                },

                // 法文 (fr)
                ["fr"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "ID d'élément", "ID", "Id d'élément", "Identifiant d'élément" },
                    [PropertyType.ElementName] = new[] { "Nom", "Nom d'élément", "Nom de l'élément" },
                    [PropertyType.ElementCategory] = new[] { "Catégorie", "Catégorie d'élément", "Type de catégorie" },
                    [PropertyType.ElementType] = new[] { "Type", "Type d'élément", "Famille et type" },
                    [PropertyType.ElementItem] = new[] { "Élément", "Article", "Objet" },
                    [PropertyType.Level] = new[] { "Niveau", "Niveau de référence", "Niveau de base", "Niveau supérieur" },
                    [PropertyType.Layer] = new[] { "Calque", "Nom du calque", "Couche" },
                    [PropertyType.Discipline] = new[] { "Discipline", "Classification système", "Corps de métier" },
                    [PropertyType.Family] = new[] { "Famille", "Nom de famille", "Famille de type" },
                    [PropertyType.FamilyAndType] = new[] { "Famille et type", "Famille : Type", "Nom du type" },
                    [PropertyType.Material] = new[] { "Matériau", "Nom du matériau", "Matériau structurel" },
                    [PropertyType.Workset] = new[] { "Poste de travail", "Nom du poste de travail", "Workset" },
                    [PropertyType.Phase] = new[] { "Phase créée", "Phase démolie", "Phase" },
                    [PropertyType.UniqueId] = new[] { "Id unique", "Identifiant unique", "GUID" },
                    [PropertyType.Mark] = new[] { "Marque", "Marque d'assemblage", "Repère" },
                    [PropertyType.Comments] = new[] { "Commentaires", "Commentaire", "Description" },
                    [PropertyType.FileName] = new[] { "Nom du fichier", "Nom de fichier", "NomFichier", "NomDuFichier" },
                    [PropertyType.SourceFile] = new[] { "Fichier source", "Fichier d'origine", "Source", "Fichier" }
                },

                // 西班牙文 (es)
                ["es"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "ID de elemento", "ID", "Id de elemento", "Identificador de elemento" },
                    [PropertyType.ElementName] = new[] { "Nombre", "Nombre de elemento", "Nombre del elemento" },
                    [PropertyType.ElementCategory] = new[] { "Categoría", "Categoría de elemento", "Tipo de categoría" },
                    [PropertyType.ElementType] = new[] { "Tipo", "Tipo de elemento", "Familia y tipo" },
                    [PropertyType.ElementItem] = new[] { "Elemento", "Artículo", "Objeto" },
                    [PropertyType.Level] = new[] { "Nivel", "Nivel de referencia", "Nivel base", "Nivel superior" },
                    [PropertyType.Layer] = new[] { "Capa", "Nombre de capa", "Layer" },
                    [PropertyType.Discipline] = new[] { "Disciplina", "Clasificación del sistema", "Especialidad" },
                    [PropertyType.Family] = new[] { "Familia", "Nombre de familia", "Familia de tipo" },
                    [PropertyType.FamilyAndType] = new[] { "Familia y tipo", "Familia: Tipo", "Nombre del tipo" },
                    [PropertyType.Material] = new[] { "Material", "Nombre del material", "Material estructural" },
                    [PropertyType.Workset] = new[] { "Subproyecto", "Nombre del subproyecto", "Workset" },
                    [PropertyType.Phase] = new[] { "Fase creada", "Fase demolida", "Fase" },
                    [PropertyType.UniqueId] = new[] { "Id único", "Identificador único", "GUID" },
                    [PropertyType.Mark] = new[] { "Marca", "Marca de ensamblaje", "Identificador" },
                    [PropertyType.Comments] = new[] { "Comentarios", "Comentario", "Descripción" },
                    [PropertyType.FileName] = new[] { "Nombre de archivo", "NombreArchivo", "Nombre del archivo" },
                    [PropertyType.SourceFile] = new[] { "Archivo de origen", "Origen", "Archivo fuente", "Archivo" }
                },

                // 德文 (de)
                ["de"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "Element-ID", "ID", "Element Id", "Element-Kennung" },
                    [PropertyType.ElementName] = new[] { "Name", "Elementname", "Name des Elements" },
                    [PropertyType.ElementCategory] = new[] { "Kategorie", "Elementkategorie", "Kategorietyp" },
                    [PropertyType.ElementType] = new[] { "Typ", "Elementtyp", "Familie und Typ" },
                    [PropertyType.ElementItem] = new[] { "Element", "Artikel", "Objekt" },
                    [PropertyType.Level] = new[] { "Ebene", "Referenzebene", "Basisebene", "Oberebene" },
                    [PropertyType.Layer] = new[] { "Ebene", "Ebenenname", "Layer" },
                    [PropertyType.Discipline] = new[] { "Disziplin", "Systemklassifikation", "Fachbereich" },
                    [PropertyType.Family] = new[] { "Familie", "Familienname", "Typfamilie" },
                    [PropertyType.FamilyAndType] = new[] { "Familie und Typ", "Familie: Typ", "Typname" },
                    [PropertyType.Material] = new[] { "Material", "Materialname", "Strukturmaterial" },
                    [PropertyType.Workset] = new[] { "Workset", "Workset-Name", "Arbeitsbereich" },
                    [PropertyType.Phase] = new[] { "Phase erstellt", "Phase abgerissen", "Phase" },
                    [PropertyType.UniqueId] = new[] { "Eindeutige ID", "Eindeutige Kennung", "GUID" },
                    [PropertyType.Mark] = new[] { "Kennzeichnung", "Baugruppenkennzeichnung", "Markierung" },
                    [PropertyType.Comments] = new[] { "Kommentare", "Kommentar", "Beschreibung" },
                    [PropertyType.FileName] = new[] { "Dateiname", "DateiName", "Name der Datei" },
                    [PropertyType.SourceFile] = new[] { "Quelldatei", "Quelle", "Ursprungsdatei", "Datei" }
                },

                // 意大利文 (it)
                ["it"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "ID elemento", "ID", "Id elemento", "Identificatore elemento" },
                    [PropertyType.ElementName] = new[] { "Nome", "Nome elemento", "Nome dell'elemento" },
                    [PropertyType.ElementCategory] = new[] { "Categoria", "Categoria elemento", "Tipo di categoria" },
                    [PropertyType.ElementType] = new[] { "Tipo", "Tipo elemento", "Famiglia e tipo" },
                    [PropertyType.ElementItem] = new[] { "Elemento", "Articolo", "Oggetto" },
                    [PropertyType.Level] = new[] { "Livello", "Livello di riferimento", "Livello base", "Livello superiore" },
                    [PropertyType.Layer] = new[] { "Layer", "Nome layer", "Livello" },
                    [PropertyType.Discipline] = new[] { "Disciplina", "Classificazione sistema", "Specializzazione" },
                    [PropertyType.Family] = new[] { "Famiglia", "Nome famiglia", "Famiglia tipo" },
                    [PropertyType.FamilyAndType] = new[] { "Famiglia e tipo", "Famiglia: Tipo", "Nome del tipo" },
                    [PropertyType.Material] = new[] { "Materiale", "Nome materiale", "Materiale strutturale" },
                    [PropertyType.Workset] = new[] { "Workset", "Nome workset", "Set di lavoro" },
                    [PropertyType.Phase] = new[] { "Fase creata", "Fase demolita", "Fase" },
                    [PropertyType.UniqueId] = new[] { "Id unico", "Identificatore unico", "GUID" },
                    [PropertyType.Mark] = new[] { "Contrassegno", "Contrassegno assemblaggio", "Marcatura" },
                    [PropertyType.Comments] = new[] { "Commenti", "Commento", "Descrizione" },
                    [PropertyType.FileName] = new[] { "Nome file", "NomeFile", "Nome del file" },
                    [PropertyType.SourceFile] = new[] { "File di origine", "Origine", "File sorgente", "File" }
                },

                // 日文 (ja)
                ["ja"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "要素ID", "ID", "エレメントID", "要素識別子" },
                    [PropertyType.ElementName] = new[] { "名前", "要素名", "エレメント名" },
                    [PropertyType.ElementCategory] = new[] { "カテゴリ", "要素カテゴリ", "分類" },
                    [PropertyType.ElementType] = new[] { "タイプ", "要素タイプ", "ファミリとタイプ" },
                    [PropertyType.ElementItem] = new[] { "アイテム", "項目", "オブジェクト" },
                    [PropertyType.Level] = new[] { "レベル", "参照レベル", "基準レベル", "上部レベル" },
                    [PropertyType.Layer] = new[] { "レイヤー", "レイヤー名", "層" },
                    [PropertyType.Discipline] = new[] { "分野", "システム分類", "専門分野" },
                    [PropertyType.Family] = new[] { "ファミリ", "ファミリ名", "タイプファミリ" },
                    [PropertyType.FamilyAndType] = new[] { "ファミリとタイプ", "ファミリ: タイプ", "タイプ名" },
                    [PropertyType.Material] = new[] { "マテリアル", "材料名", "構造材料" },
                    [PropertyType.Workset] = new[] { "ワークセット", "ワークセット名", "作業セット" },
                    [PropertyType.Phase] = new[] { "作成フェーズ", "解体フェーズ", "フェーズ" },
                    [PropertyType.UniqueId] = new[] { "一意ID", "固有識別子", "GUID" },
                    [PropertyType.Mark] = new[] { "マーク", "アセンブリマーク", "記号" },
                    [PropertyType.Comments] = new[] { "コメント", "説明", "備考" },
                    [PropertyType.FileName] = new[] { "ファイル名", "ファイル名前", "ファイルの名前" },
                    [PropertyType.SourceFile] = new[] { "ソースファイル", "ソース", "元のファイル", "ファイル" }
                },

                // 韩文 (ko)
                ["ko"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "요소 ID", "ID", "엘리먼트 ID", "요소 식별자" },
                    [PropertyType.ElementName] = new[] { "이름", "요소 이름", "엘리먼트 이름" },
                    [PropertyType.ElementCategory] = new[] { "카테고리", "요소 카테고리", "분류" },
                    [PropertyType.ElementType] = new[] { "유형", "요소 유형", "패밀리 및 유형" },
                    [PropertyType.ElementItem] = new[] { "항목", "아이템", "객체" },
                    [PropertyType.Level] = new[] { "레벨", "참조 레벨", "기준 레벨", "상위 레벨" },
                    [PropertyType.Layer] = new[] { "레이어", "레이어 이름", "층" },
                    [PropertyType.Discipline] = new[] { "분야", "시스템 분류", "전문 분야" },
                    [PropertyType.Family] = new[] { "패밀리", "패밀리 이름", "유형 패밀리" },
                    [PropertyType.FamilyAndType] = new[] { "패밀리 및 유형", "패밀리: 유형", "유형 이름" },
                    [PropertyType.Material] = new[] { "재료", "재료 이름", "구조 재료" },
                    [PropertyType.Workset] = new[] { "작업 세트", "작업 세트 이름", "워크셋" },
                    [PropertyType.Phase] = new[] { "생성된 단계", "철거된 단계", "단계" },
                    [PropertyType.UniqueId] = new[] { "고유 ID", "고유 식별자", "GUID" },
                    [PropertyType.Mark] = new[] { "마크", "어셈블리 마크", "표시" },
                    [PropertyType.Comments] = new[] { "설명", "코멘트", "비고" },
                    [PropertyType.FileName] = new[] { "파일 이름", "파일명", "파일 명" },
                    [PropertyType.SourceFile] = new[] { "원본 파일", "원본", "소스 파일", "파일" }
                },

                // 俄文 (ru)
                ["ru"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "ID элемента", "ID", "Идентификатор элемента", "ИД элемента", "Идентификатор" },
                    [PropertyType.ElementName] = new[] { "Имя", "Имя элемента", "Название элемента", "Название" },
                    [PropertyType.ElementCategory] = new[] { "Категория", "Категория элемента", "Тип категории" },
                    [PropertyType.ElementType] = new[] { "Тип", "Тип элемента", "Семейство и тип" },
                    [PropertyType.ElementItem] = new[] { "Элемент", "Объект", "Предмет" },
                    [PropertyType.Level] = new[] { "Уровень", "Базовый уровень", "Опорный уровень", "Верхний уровень" },
                    [PropertyType.Layer] = new[] { "Слой", "Имя слоя", "Уровень" },
                    [PropertyType.Discipline] = new[] { "Дисциплина", "Системная классификация", "Специальность" },
                    [PropertyType.Family] = new[] { "Семейство", "Имя семейства", "Семейство типа" },
                    [PropertyType.FamilyAndType] = new[] { "Семейство и тип", "Семейство: Тип", "Имя типа" },
                    [PropertyType.Material] = new[] { "Материал", "Имя материала", "Конструкционный материал" },
                    [PropertyType.Workset] = new[] { "Рабочий набор", "Имя рабочего набора", "Воркссет" },
                    [PropertyType.Phase] = new[] { "Созданная фаза", "Снесенная фаза", "Фаза" },
                    [PropertyType.UniqueId] = new[] { "Уникальный ID", "Уникальный идентификатор", "GUID" },
                    [PropertyType.Mark] = new[] { "Марка", "Марка сборки", "Обозначение" },
                    [PropertyType.Comments] = new[] { "Комментарии", "Комментарий", "Описание" },
                    [PropertyType.FileName] = new[] { "Имя файла", "Имена файлов", "ИмяФайла", "Название файла", "Файл имя" },
                    [PropertyType.SourceFile] = new[] { "Исходный файл", "Файл-источник", "Источник", "Файл" }
                },

                // 简体中文 (zh-cn)
                ["zh-cn"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "构件ID", "ID", "元素ID", "构件标识符" },
                    [PropertyType.ElementName] = new[] { "名称", "构件名称", "元素名称" },
                    [PropertyType.ElementCategory] = new[] { "类别", "构件类别", "分类类型" },
                    [PropertyType.ElementType] = new[] { "类型", "构件类型", "族和类型" },
                    [PropertyType.ElementItem] = new[] { "项目", "构件", "对象" },
                    [PropertyType.Level] = new[] { "标高", "参照标高", "基准标高", "顶部标高" },
                    [PropertyType.Layer] = new[] { "图层", "图层名称", "层" },
                    [PropertyType.Discipline] = new[] { "专业", "系统分类", "学科" },
                    [PropertyType.Family] = new[] { "族", "族名称", "类型族" },
                    [PropertyType.FamilyAndType] = new[] { "族和类型", "族: 类型", "类型名称" },
                    [PropertyType.Material] = new[] { "材质", "材质名称", "结构材质" },
                    [PropertyType.Workset] = new[] { "工作集", "工作集名称", "协同工作集" },
                    [PropertyType.Phase] = new[] { "创建阶段", "拆除阶段", "阶段" },
                    [PropertyType.UniqueId] = new[] { "唯一ID", "唯一标识符", "GUID" },
                    [PropertyType.Mark] = new[] { "标记", "装配标记", "编号" },
                    [PropertyType.Comments] = new[] { "注释", "备注", "说明" },
                    [PropertyType.FileName] = new[] { "文件名", "文件名称", "档案名" },
                    [PropertyType.SourceFile] = new[] { "源文件", "源", "原始文件", "文件" }
                },

                // 繁体中文 (zh-tw)
                ["zh-tw"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "構件ID", "ID", "元素ID", "構件識別符" },
                    [PropertyType.ElementName] = new[] { "名稱", "構件名稱", "元素名稱" },
                    [PropertyType.ElementCategory] = new[] { "類別", "構件類別", "分類類型" },
                    [PropertyType.ElementType] = new[] { "類型", "構件類型", "族群和類型" },
                    [PropertyType.ElementItem] = new[] { "項目", "構件", "物件" },
                    [PropertyType.Level] = new[] { "樓層", "參照樓層", "基準樓層", "頂部樓層" },
                    [PropertyType.Layer] = new[] { "圖層", "圖層名稱", "層" },
                    [PropertyType.Discipline] = new[] { "專業", "系統分類", "學科" },
                    [PropertyType.Family] = new[] { "族群", "族群名稱", "類型族群" },
                    [PropertyType.FamilyAndType] = new[] { "族群和類型", "族群: 類型", "類型名稱" },
                    [PropertyType.Material] = new[] { "材質", "材質名稱", "結構材質" },
                    [PropertyType.Workset] = new[] { "工作集", "工作集名稱", "協同工作集" },
                    [PropertyType.Phase] = new[] { "建立階段", "拆除階段", "階段" },
                    [PropertyType.UniqueId] = new[] { "唯一ID", "唯一識別符", "GUID" },
                    [PropertyType.Mark] = new[] { "標記", "裝配標記", "編號" },
                    [PropertyType.Comments] = new[] { "註解", "備註", "說明" },
                    [PropertyType.FileName] = new[] { "檔案名稱", "檔名", "文件名稱" },
                    [PropertyType.SourceFile] = new[] { "來源檔案", "來源", "原始檔案", "檔案" }
                },

                // 巴西葡萄牙文 (pt-BR)
                ["pt-BR"] = new Dictionary<PropertyType, string[]>
                {
                    [PropertyType.ElementId] = new[] { "ID do elemento", "ID", "Id do elemento", "Identificador do elemento" },
                    [PropertyType.ElementName] = new[] { "Nome", "Nome do elemento", "Nome de elemento" },
                    [PropertyType.ElementCategory] = new[] { "Categoria", "Categoria do elemento", "Tipo de categoria" },
                    [PropertyType.ElementType] = new[] { "Tipo", "Tipo de elemento", "Família e tipo" },
                    [PropertyType.ElementItem] = new[] { "Item", "Elemento", "Objeto" },
                    [PropertyType.Level] = new[] { "Nível", "Nível de referência", "Nível base", "Nível superior" },
                    [PropertyType.Layer] = new[] { "Camada", "Nome da camada", "Layer" },
                    [PropertyType.Discipline] = new[] { "Disciplina", "Classificação do sistema", "Especialidade" },
                    [PropertyType.Family] = new[] { "Família", "Nome da família", "Família de tipo" },
                    [PropertyType.FamilyAndType] = new[] { "Família e tipo", "Família: Tipo", "Nome do tipo" },
                    [PropertyType.Material] = new[] { "Material", "Nome do material", "Material estrutural" },
                    [PropertyType.Workset] = new[] { "Conjunto de trabalho", "Nome do conjunto de trabalho", "Workset" },
                    [PropertyType.Phase] = new[] { "Fase criada", "Fase demolida", "Fase" },
                    [PropertyType.UniqueId] = new[] { "Id único", "Identificador único", "GUID" },
                    [PropertyType.Mark] = new[] { "Marca", "Marca de montagem", "Identificador" },
                    [PropertyType.Comments] = new[] { "Comentários", "Comentário", "Descrição" },
                    [PropertyType.FileName] = new[] { "Nome do arquivo", "NomeArquivo", "Nome de arquivo" },
                    [PropertyType.SourceFile] = new[] { "Arquivo de origem", "Origem", "Arquivo fonte", "Arquivo" }
                }
            };

        /// <summary>
        /// 根据语言代码获取指定属性类型的属性名称数组
        /// </summary>
        /// <param name="propertyType">属性类型</param>
        /// <param name="languageCode">语言代码</param>
        /// <returns>属性名称数组</returns>
        public static string[] GetPropertyNames(PropertyType propertyType, string languageCode = null)
        {
            // This method never returns null or an empty array. Each path yields either a table
            // entry or the enum name.
            try
            {
                // 如果没有指定语言代码，使用当前语言
                if (string.IsNullOrEmpty(languageCode))
                {
                    // Only a null or empty argument is replaced. Any non-empty code, supported or
                    // not, is kept and handled by the fallback below.
                    languageCode = LocalizationHelper.GetCurrentCultureCode();
                }

                // 默认使用英文
                if (string.IsNullOrEmpty(languageCode))
                {
                    // This covers the case where the current-culture lookup also gives null or
                    // empty.
                    languageCode = "en";
                }

                // 查找对应语言的属性映射
                if (PropertyMappings.ContainsKey(languageCode))
                {
                    // Dictionary lookup uses the default ordinal, case-sensitive comparer. A code
                    // such as "zh-CN" or "pt-br" misses here and drops to the English rows below.
                    var languageMapping = PropertyMappings[languageCode];
                    // A language table that exists but lacks this type falls through to the
                    // English check rather than returning the enum name at once.
                    if (languageMapping.ContainsKey(propertyType))
                    {
                        // The array stored in the static table is returned itself, not a copy.
                        // Callers must treat it as read-only, because writing to an element
                        // changes the labels every later call sees.
                        return languageMapping[propertyType];
                    }
                }

                // 如果没找到对应语言，回退到英文
                if (PropertyMappings.ContainsKey("en") && PropertyMappings["en"].ContainsKey(propertyType))
                {
                    // This fallback applies both when the language is unknown and when a language
                    // table lacks this type. Every table shown lists all eighteen types, so in
                    // practice it applies to unknown codes.
                    return PropertyMappings["en"][propertyType];
                }

                // 最后的回退：返回属性类型的字符串形式
                return new[] { propertyType.ToString() };
            }
            catch (Exception)
            {
                // On any exception the caller still gets a one-element array holding the enum
                // member name, for example "FileName". Callers can therefore index [0] without a
                // null check.
                return new[] { propertyType.ToString() };
            }
        }

        /// <summary>
        /// 获取指定属性类型的首选属性名称（第一个匹配的名称）
        /// </summary>
        /// <param name="propertyType">属性类型</param>
        /// <param name="languageCode">语言代码</param>
        /// <returns>首选的属性名称</returns>
        public static string GetPrimaryPropertyName(PropertyType propertyType, string languageCode = null)
        {
            // Language resolution is the same as in GetPropertyNames. With no code given, the
            // current culture decides, and an unsupported code yields the English first label. For
            // example, ElementId with "xx" gives "Element ID".
            var propertyNames = GetPropertyNames(propertyType, languageCode);
            // The length check only matters if a table entry were an empty array. The entries
            // shown all hold three to five names, so element 0 is the preferred label. For
            // example, ElementId in "de" gives "Element-ID".
            return propertyNames.Length > 0 ? propertyNames[0] : propertyType.ToString();
        }

        /// <summary>
        /// 检查属性名称是否匹配指定的属性类型
        /// </summary>
        /// <param name="propertyName">待检查的属性名称</param>
        /// <param name="propertyType">属性类型</param>
        /// <param name="languageCode">语言代码</param>
        /// <returns>是否匹配</returns>
        public static bool IsPropertyNameMatch(string propertyName, PropertyType propertyType, string languageCode = null)
        {
            // An empty or null label matches no type.
            if (string.IsNullOrEmpty(propertyName))
                return false;

            // Any exception while matching is reported as "no match" rather than propagated.
            try
            {
                // The language is resolved again on every call. When IdentifyPropertyType passes a
                // null code, the current culture is looked up once per type tried, up to eighteen
                // times for one label. Only the single resolved language's row is searched, so a
                // German label tested with "en" matches only where the rows share text, such as
                // "ID" or "GUID".
                var propertyNames = GetPropertyNames(propertyType, languageCode);
                
                // 精确匹配
                foreach (var name in propertyNames)
                {
                    // The exact pass runs first within one type. That way a label equal to an
                    // entry is accepted before any looser containment test runs.
                    if (string.Equals(propertyName, name, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                // 包含匹配（用于处理复合属性名称，如 "厂商 - 商务和身份数据.manufacturer"）
                foreach (var name in propertyNames)
                {
                    // Containment ignores case and goes one way: the label must contain the
                    // entry, so "Base Level Offset" contains "Level", while a short label such as
                    // "Family" is not taken for the longer entry "Family and Type".
                    if (propertyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }

                // The label neither equals nor contains any entry of this type's row in the
                // resolved language.
                return false;
            }
            catch (Exception)
            {
                // Any exception raised while matching is mapped to false, so a caller cannot tell
                // a failure from a genuine non-match.
                return false;
            }
        }

        /// <summary>
        /// 识别属性名称对应的属性类型
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        /// <param name="languageCode">语言代码</param>
        /// <returns>匹配的属性类型，如果没找到则返回null</returns>
        public static PropertyType? IdentifyPropertyType(string propertyName, string languageCode = null)
        {
            // A null or empty label is rejected here, before the priority loop. This is the same
            // result IsPropertyNameMatch would give for each type.
            if (string.IsNullOrEmpty(propertyName))
                return null;

            // Any exception here yields null, the same as when no type matches.
            try
            {
                // 按优先级检查每种属性类型
                var propertyTypes = new[]
                {
                    PropertyType.ElementId,
                    PropertyType.ElementName,
                    PropertyType.ElementCategory,
                    PropertyType.ElementType,
                    PropertyType.ElementItem,
                    PropertyType.Level,
                    PropertyType.Layer,
                    PropertyType.Discipline,
                    PropertyType.Family,
                    PropertyType.FamilyAndType,
                    PropertyType.Material,
                    PropertyType.Workset,
                    PropertyType.Phase,
                    PropertyType.UniqueId,
                    PropertyType.Mark,
                    PropertyType.Comments,
                    PropertyType.FileName,
                    PropertyType.SourceFile
                };

                // The array order fixes priority independently of the enum's declared order, and
                // the first hit ends the search. Broad short entries near the top, such as "ID"
                // and "Name", therefore absorb many labels meant for later types. For example,
                // "Base Level Offset" in English passes ElementId, ElementName, ElementCategory,
                // ElementType and ElementItem. It then contains "Level" and returns Level.
                foreach (var propertyType in propertyTypes)
                {
                    // The first type in the priority list that matches wins. Both the exact and
                    // the containment pass run for one type before the next type is tried. So an
                    // earlier type's containment match beats a later type's exact match. For
                    // example, "File Name" contains "Name", so it resolves to ElementName before
                    // FileName is ever checked.
                    if (IsPropertyNameMatch(propertyName, propertyType, languageCode))
                    {
                        // The returned type is only the first in priority order that matches.
                        // Other later types may also match the same label.
                        return propertyType;
                    }
                }

                // None of the eighteen rows in the resolved language matched, by exact or
                // containment test.
                return null;
            }
            catch (Exception)
            {
                // An exception during identification yields the same null as a label that matches
                // nothing.
                return null;
            }
        }

        /// <summary>
        /// 获取所有支持的语言列表
        /// </summary>
        /// <returns>语言代码列表</returns>
        public static string[] GetSupportedLanguages()
        {
            // This list is kept by hand and must mirror the PropertyMappings keys, including their
            // exact casing ("zh-cn" and "pt-BR"). IsLanguageSupported checks the dictionary, not
            // this list.
            return new[] { "en", "de", "es", "fr", "it", "ja", "ko", "ru", "zh-cn", "zh-tw", "pt-BR" };
        }

        /// <summary>
        /// 检查是否支持指定的语言
        /// </summary>
        /// <param name="languageCode">语言代码</param>
        /// <returns>是否支持</returns>
        public static bool IsLanguageSupported(string languageCode)
        {
            // The check is case-sensitive like the lookup in GetPropertyNames. "PT-BR" reports
            // false even though "pt-BR" is present.
            return !string.IsNullOrEmpty(languageCode) && PropertyMappings.ContainsKey(languageCode);
        }

        /// <summary>
        /// 获取所有语言的相同属性类型的名称集合
        /// </summary>
        /// <param name="propertyType">属性类型</param>
        /// <returns>所有语言的属性名称集合</returns>
        public static string[] GetAllLocalizedPropertyNames(PropertyType propertyType)
        {
            // A case-insensitive set drops labels that differ only in case. "FileName" and
            // "Filename" collapse into one, as do "ID" entries repeated across languages. The
            // output order is not guaranteed.
            var allNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only codes returned by GetSupportedLanguages are read. A language added to
            // PropertyMappings but not to that list is left out of the combined result.
            foreach (var language in GetSupportedLanguages())
            {
                // Each code in the hand-kept list is checked against the table. A listed code with
                // no table entry is skipped rather than throwing.
                if (PropertyMappings.ContainsKey(language))
                {
                    // Keys come from the supported list with its exact casing, so "zh-cn" and
                    // "pt-BR" hit their tables here.
                    var languageMapping = PropertyMappings[language];
                    // A language table that lacks this type adds nothing. No English fallback is
                    // mixed in for that language.
                    if (languageMapping.ContainsKey(propertyType))
                    {
                        // Labels are read straight from the shared table arrays. They are copied
                        // into the set only by reference, and the arrays themselves are not
                        // changed.
                        foreach (var name in languageMapping[propertyType])
                        {
                            // HashSet.Add returns false for a label already present under
                            // case-insensitive comparison, and that label is then ignored. For
                            // ElementId, "ID" appears in every language but is kept once, and
                            // "Element Id" folds into "Element ID".
                            allNames.Add(name);
                        }
                    }
                }
            }

            // The result is a new array, so callers may modify it without affecting the table. An
            // enum value with no rows would give an empty array.
            return allNames.ToArray();
        }

        /// <summary>
        /// 获取常见的属性分类名称列表（用于分类检测）
        /// </summary>
        /// <returns>分类名称数组</returns>
        public static string[] GetCommonCategoryNames()
        {
            // Building a case-insensitive set first removes repeated literals. "File" appears
            // twice, and "Element" and "Elemento" stay distinct, so each name is returned once.
            // The order of the returned array is not guaranteed.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Element", "Élément", "Elemento", "요소", "要素", "构件", "構件", "Элемент",
                "Item", "Artículo", "Article", "Articolo", "アイテム", "项目", "項目", "Объект", "항목",
                "Element ID", "Identity Data", "Données d'identité", "Daten zur Identität", "Datos de identidad",
                "Dati di identità", "Dados de identidade",
                "File", "Fichier", "Archivo", "Datei", "File", "ファイル", "파일", "Файл", "文件", "檔案", "Arquivo"
            }.ToArray();
        }
    }
}
