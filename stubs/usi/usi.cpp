// STAND-IN for the native USI library (libusi.so), which cannot be had here: shared/usi-standin.md is
// its design. It holds stores of instances read from TDM's XML form with the values inline, answers
// the paths, containers, bulks and models that TELRAVIK.USI.Api calls for, and keeps the installed
// DataPlugins and registered DataStores in the usiconfig.xml beside it.
#include <pugixml.hpp>
#include <dlfcn.h>
#include <algorithm>
#include <codecvt>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <locale>
#include <mutex>
#include <regex>
#include <sstream>
#include <string>
#include <type_traits>
#include <unordered_map>
#include <unordered_set>
#include <vector>

typedef int32_t St; // tUsiStatus
enum { eUSI_ILLEGAL_PARAMETER_VALUE = -1007, eUSI_INVALID_OBJECT = -1010, eUSI_CONTAINER_NOT_CORRECT_DATATYPE = -1100,
    eUSI_CONTAINER_ILLEGAL_INDEX = -1102, eUSI_INSTLIST_ILLEGAL_INDEX = -1200, eUSI_STORE_IS_READONLY = -1302,
    eUSI_STORE_NOT_MY_FILE = -1309, eUSI_TRANSACTION_CANNOT_COMMIT = -1402, eUSI_PATH_INVALID = -1500,
    eUSI_INSTANCE_ATTRIBUTE_DOES_NOT_EXIST = -1601, eUSI_ATTRIBUTE_DOES_NOT_EXIST = -1803,
    eUSI_ENVIRONMENT_CANNOT_OPEN_STORE = -1900, eUSI_ENVIRONMENT_UNKNOWN_STORENAME = -1903,
    eUSI_ENVIRONMENT_UNKNOWN_STORETYPE = -1906, eUSI_MATRIX_IS_NOT_A_MEASUREMENT = -2000 };
enum { eNoTypeUsi = 0, eInt8Usi = 1, eInt16Usi = 2, eInt32Usi = 3, eInt64Usi = 4, eUInt8Usi = 5, eFloat32Usi = 9,
    eFloat64Usi = 10, eStringUsi = 23, eTimeUsi = 30, eInstanceUsi = 40 };

struct Inst;
struct Env;
// an attribute, an instance attribute or (type eInstanceUsi) a relation
struct Attr { std::string name; int type; std::vector<std::string> vals; std::vector<Inst*> targets; };
struct Store { std::vector<Inst*> insts; Env* env; std::string path; }; // no path: read-only
struct Inst
{
    std::string entity, id;
    Store* store;
    std::vector<Attr> attrs, props;
    Attr* attr(const std::string& name)
    {
        for (Attr& a : attrs)
            if (a.name == name) return &a;
        return nullptr;
    }
};
struct Env { std::string timeFormat; Store* config; };
struct UStr { char16_t *begin, *end, *storage_end; std::u16string s; }; // begins like tUsiString
struct Cont { int type; std::vector<std::string> vals; std::vector<Inst*> insts; Env* env; std::vector<UStr*> lent; std::vector<char> buf; };
struct List { std::vector<Inst*> insts; };
struct Bulk { int type, retrieval; std::vector<std::string> vals; Env* env; };
struct Matrix { Inst* group; };
struct Model { Store* store; };
struct Entity { std::vector<std::pair<std::string, int>> attrs; };
struct Mgr { Env* env; };

// every handle handed out, with its kind; release frees the kinds before kEnv
enum Kind { kCont, kList, kBulk, kMatrix, kModel, kEntity, kMgr, kEnv, kStore, kInst, kString };
static std::mutex lock_; // finalizers free strings and containers on their own thread
static std::unordered_map<const void*, Kind> live;

template <class T> static T* hand(T* p, Kind k)
{
    std::lock_guard<std::mutex> g(lock_);
    live[p] = k;
    return p;
}
static bool is(const void* p, Kind k)
{
    std::lock_guard<std::mutex> g(lock_);
    auto i = live.find(p);
    return i != live.end() && i->second == k;
}
template <class T> static T* as(void* p, Kind k, St* st)
{
    if (is(p, k)) return (T*)p;
    *st = eUSI_INVALID_OBJECT;
    return nullptr;
}
static void drop(const void* p)
{
    std::lock_guard<std::mutex> g(lock_);
    live.erase(p);
}

static std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> utf;
static UStr* newStr16(const std::u16string& s)
{
    UStr* p = new UStr;
    p->s = s;
    p->begin = &p->s[0];
    p->end = p->storage_end = p->begin + s.size();
    return hand(p, kString);
}
static UStr* newStr(const std::string& s) { return newStr16(utf.from_bytes(s)); }
static std::string text(void* p, St* st)
{
    UStr* s = as<UStr>(p, kString, st);
    return s ? utf.to_bytes(s->s) : std::string();
}
static std::string text(Inst* x, const std::string& name)
{
    Attr* a = x->attr(name);
    return a && !a->vals.empty() ? a->vals[0] : std::string();
}
static void unlend(Cont* c)
{
    for (UStr* s : c->lent)
        if (s) { drop(s); delete s; }
    c->lent.clear();
}
static Cont* newCont(int type, Env* env) { return hand(new Cont{type, {}, {}, env, {}, {}}, kCont); }
static Cont* names(const std::vector<std::string>& vals)
{
    Cont* c = newCont(eStringUsi, nullptr);
    c->vals = vals;
    return c;
}

// an ISO time in the environment's usiFormatStringTime (tokens YYYY MM DD hh mm ss fff)
static std::string timeText(const std::string& iso, Env* env)
{
    if (!env || env->timeFormat.empty() || iso.size() < 19) return iso;
    const std::pair<std::string, std::string> parts[] = { {"YYYY", iso.substr(0, 4)}, {"MM", iso.substr(5, 2)},
        {"DD", iso.substr(8, 2)}, {"hh", iso.substr(11, 2)}, {"mm", iso.substr(14, 2)}, {"ss", iso.substr(17, 2)},
        {"fff", (iso.substr(std::min<size_t>(iso.size(), 20)) + "000").substr(0, 3)} };
    const std::string& f = env->timeFormat;
    std::string out;
    for (size_t i = 0; i < f.size();)
    {
        auto p = std::find_if(std::begin(parts), std::end(parts), [&](const std::pair<std::string, std::string>& t) { return f.compare(i, t.first.size(), t.first) == 0; });
        if (p == std::end(parts)) out += f[i++];
        else { out += p->second; i += p->first.size(); }
    }
    return out;
}
static void changeType(Cont* c, int type)
{
    unlend(c);
    if (type == eStringUsi && c->type == eTimeUsi)
        for (std::string& v : c->vals) v = timeText(v, c->env);
    c->type = type;
}

static int typeOfText(const std::string& t)
{
    static const std::regex whole("[+-]?\\d+"), decimal("[+-]?(\\d+\\.\\d*|\\.\\d+)([eE][+-]?\\d+)?"),
        time("\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(\\.\\d+)?");
    return std::regex_match(t, whole) ? eInt32Usi : std::regex_match(t, decimal) ? eFloat64Usi
        : std::regex_match(t, time) ? eTimeUsi : eStringUsi;
}
// the type T of a <T>_sequence or <T>_attribute
static int typeOfName(const std::string& name)
{
    static const std::unordered_map<std::string, int> types = { {"double", eFloat64Usi}, {"float", eFloat32Usi},
        {"long", eInt32Usi}, {"short", eInt16Usi}, {"byte", eUInt8Usi}, {"longlong", eInt64Usi}, {"string", eStringUsi},
        {"time", eTimeUsi} };
    auto t = types.find(name.substr(0, name.rfind('_')));
    return t == types.end() ? eStringUsi : t->second;
}

static Inst* newInst(Store* s, const std::string& entity, std::string id)
{
    for (size_t n = s->insts.size(); id.empty(); n++)
    {
        id = "usi" + std::to_string(n);
        for (Inst* x : s->insts)
            if (x->id == id) id.clear();
    }
    Inst* x = hand(new Inst{entity, id, s, {}, {}}, kInst);
    s->insts.push_back(x);
    return x;
}

// the file form: usi:tdm, each child of usi:data an instance
static Store* readFile(const std::string& file, Env* env)
{
    pugi::xml_document d;
    pugi::xml_node data = d.load_file(file.c_str()) ? d.child("usi:tdm").child("usi:data") : pugi::xml_node();
    if (!data) return nullptr;
    Store* s = hand(new Store{{}, env, ""}, kStore);
    std::unordered_map<std::string, Inst*> ids;
    for (pugi::xml_node e : data.children())
        ids[e.attribute("id").value()] = newInst(s, e.name(), e.attribute("id").value());
    static const std::regex idRef("id\\(\"([^\"]*)\"\\)");
    for (pugi::xml_node e : data.children())
    {
        Inst* x = ids[e.attribute("id").value()];
        bool sequence = x->entity.size() > 9 && x->entity.compare(x->entity.size() - 9, 9, "_sequence") == 0;
        for (pugi::xml_node c : e.children())
        {
            std::string name = c.name(), value = c.text().get();
            if (name == "instance_attributes")
            {
                for (pugi::xml_node p : c.children())
                    x->props.push_back({p.attribute("name").value(), typeOfName(p.name()), {p.child("s") ? p.child_value("s") : p.text().get()}, {}});
            }
            else if (sequence && name == "values")
            {
                Attr a{name, typeOfName(x->entity), {}, {}};
                if (a.type == eStringUsi || a.type == eTimeUsi)
                    for (pugi::xml_node v : c.children("s")) a.vals.push_back(v.text().get());
                else
                {
                    std::istringstream in(value);
                    for (std::string v; in >> v;) a.vals.push_back(v);
                }
                x->attrs.push_back(a);
            }
            else if (value.compare(0, 10, "#xpointer(") == 0)
            {
                Attr a{name, eInstanceUsi, {}, {}};
                for (std::sregex_iterator m(value.begin(), value.end(), idRef), end; m != end; ++m)
                    if (ids.count((*m)[1])) a.targets.push_back(ids[(*m)[1]]);
                x->attrs.push_back(a);
            }
            else
                x->attrs.push_back({name, typeOfText(value), {value}, {}});
        }
    }
    return s;
}
// writes the instances; relations keep only the instances written with them
static bool writeFile(const std::vector<Inst*>& insts, const std::string& file)
{
    pugi::xml_document d;
    pugi::xml_node root = d.append_child("usi:tdm");
    root.append_attribute("xmlns:usi") = "http://www.ni.com/Schemas/USI/1_0";
    root.append_attribute("version") = "1.0";
    pugi::xml_node data = root.append_child("usi:data");
    std::unordered_set<std::string> ids;
    for (Inst* x : insts) ids.insert(x->id);
    for (Inst* x : insts)
    {
        pugi::xml_node e = data.append_child(x->entity.c_str());
        e.append_attribute("id") = x->id.c_str();
        for (Attr& a : x->attrs)
        {
            std::string value = a.vals.empty() ? "" : a.vals[0];
            if (a.type == eInstanceUsi)
            {
                for (Inst* y : a.targets)
                    if (ids.count(y->id)) value += (value.empty() ? "id(\"" : " id(\"") + y->id + "\")";
                value = "#xpointer(" + value + ")";
            }
            e.append_child(a.name.c_str()).text() = value.c_str();
        }
    }
    return d.save_file(file.c_str());
}

static Store* config(Env* env, St* st)
{
    if (!env->config)
    {
        Dl_info lib;
        dladdr((void*)&config, &lib);
        std::string path = lib.dli_fname;
        path = path.substr(0, path.rfind('/') + 1) + "usiconfig.xml";
        if (!(env->config = readFile(path, env))) *st = eUSI_ENVIRONMENT_CANNOT_OPEN_STORE;
        else env->config->path = path;
    }
    return env->config;
}
static Inst* storetype(Store* config, const std::string& name)
{
    for (Inst* x : config->insts)
        if (x->entity == "storetype" && text(x, "name") == name) return x;
    return nullptr;
}
static Store* connect(Env* env, const std::string& file, const std::string& type, St* st)
{
    Store* c = config(env, st);
    if (!c) return nullptr;
    Inst* plugin = storetype(c, type);
    if (!plugin || text(plugin, "importsupported") != "1")
    {
        *st = eUSI_ENVIRONMENT_UNKNOWN_STORETYPE;
        return nullptr;
    }
    Store* s = readFile(file, env);
    if (!s) *st = eUSI_STORE_NOT_MY_FILE;
    return s;
}

// takes an instance out of its store and of every relation; a storetype takes its children with it
static void erase(Inst* x)
{
    std::vector<Inst*>& all = x->store->insts;
    all.erase(std::remove(all.begin(), all.end(), x), all.end());
    for (Inst* y : all)
        for (Attr& a : y->attrs)
            a.targets.erase(std::remove(a.targets.begin(), a.targets.end(), x), a.targets.end());
    if (x->entity == "storetype")
        for (const char* children : {"filefilters", "storedefinitions"})
            if (Attr* a = x->attr(children))
                for (Inst* child : std::vector<Inst*>(a->targets)) erase(child);
}

// the path language: steps apart by '.', conditions apart by ' ', outside quotes and brackets
static std::vector<std::string> split(const std::string& s, char sep)
{
    std::vector<std::string> parts(1);
    int depth = 0;
    char quote = 0;
    for (char c : s)
    {
        if (quote) { if (c == quote) quote = 0; }
        else if (c == '\'' || c == '"') quote = c;
        else if (c == '(') depth++;
        else if (c == ')') depth--;
        else if (c == sep && depth == 0) { parts.emplace_back(); continue; }
        parts.back() += c;
    }
    return parts;
}
struct Found { bool values; int type; std::vector<std::string> vals; std::vector<Inst*> insts; };
static Found walk(Store* store, std::vector<Inst*> cur, const std::string& path);
static bool holds(Inst* x, const std::string& condition)
{
    size_t eq = condition.find('=');
    if (eq == std::string::npos || eq == 0) return false;
    bool anyCase = condition[eq - 1] == '@';
    std::string want = condition.substr(eq + 1);
    if (want.size() >= 2 && (want[0] == '\'' || want[0] == '"') && want.back() == want[0]) want = want.substr(1, want.size() - 2);
    for (const std::string& v : walk(x->store, {x}, condition.substr(0, anyCase ? eq - 1 : eq)).vals)
        if (v.size() == want.size() && std::equal(v.begin(), v.end(), want.begin(), [&](char a, char b) { return anyCase ? tolower(a) == tolower(b) : a == b; }))
            return true;
    return false;
}
static Found walk(Store* store, std::vector<Inst*> cur, const std::string& path)
{
    Found f{false, eStringUsi, {}, {}};
    std::vector<std::string> steps = split(path.substr(path.compare(0, 1, "/") == 0 ? 1 : 0), '.');
    for (size_t i = 0; i < steps.size(); i++)
    {
        std::string name = steps[i];
        size_t open = name.find('(');
        std::string filter = open == std::string::npos ? "" : name.substr(open + 1, name.rfind(')') - open - 1);
        name = name.substr(0, open);
        std::vector<Inst*> next;
        if (name.compare(0, 2, "##") == 0)
        {
            for (Inst* x : store->insts)
                if (x->entity == name.substr(2)) next.push_back(x);
        }
        else
        {
            bool relation = open != std::string::npos || i + 1 < steps.size();
            for (Inst* x : cur)
                if (Attr* a = x->attr(name)) relation |= a->type == eInstanceUsi;
            for (Inst* x : cur)
                if (Attr* a = x->attr(name))
                {
                    if (relation) next.insert(next.end(), a->targets.begin(), a->targets.end());
                    else
                    {
                        if (f.vals.empty()) f.type = a->type;
                        f.vals.insert(f.vals.end(), a->vals.begin(), a->vals.end());
                    }
                }
            if (!relation) { f.values = true; return f; }
        }
        std::vector<std::string> conditions = split(filter, ' ');
        conditions.erase(std::remove(conditions.begin(), conditions.end(), ""), conditions.end());
        cur.clear();
        for (Inst* x : next)
            if (std::all_of(conditions.begin(), conditions.end(), [&](const std::string& c) { return holds(x, c); })) cur.push_back(x);
    }
    f.insts = cur;
    return f;
}
// a path from a store or an instance
static Store* find(void* node, void* path, St* st, Found& f)
{
    Store* s = nullptr;
    std::vector<Inst*> cur;
    if (is(node, kStore)) s = (Store*)node;
    else if (Inst* x = as<Inst>(node, kInst, st)) { s = x->store; cur.push_back(x); }
    std::string p = text(path, st);
    if (!s || !is(path, kString)) return nullptr;
    f = walk(s, cur, p);
    return s;
}
static Inst* firstInst(void* node, void* path, St* st, Found& f)
{
    if (!find(node, path, st, f)) return nullptr;
    if (f.insts.empty()) *st = eUSI_PATH_INVALID;
    return f.insts.empty() ? nullptr : f.insts[0];
}

static Bulk* newBulk(const Attr& a, Env* env) { return hand(new Bulk{a.type, a.type, a.vals, env}, kBulk); }
static Cont* values(Bulk* b, uint64_t skip, uint64_t count, St* st)
{
    if (skip > b->vals.size())
    {
        *st = eUSI_CONTAINER_ILLEGAL_INDEX;
        return nullptr;
    }
    Cont* c = newCont(b->type, b->env);
    c->vals.assign(b->vals.begin() + skip, b->vals.begin() + skip + std::min<uint64_t>(count, b->vals.size() - skip));
    if (b->retrieval != b->type) changeType(c, b->retrieval);
    return c;
}

template <class T> static T number(const std::string& t)
{
    return std::is_floating_point<T>::value ? (T)strtod(t.c_str(), nullptr)
        : std::is_signed<T>::value ? (T)strtoll(t.c_str(), nullptr, 10) : (T)strtoull(t.c_str(), nullptr, 10);
}
template <class T> static T scalar(void* p, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    if (c && c->vals.empty()) *st = eUSI_CONTAINER_ILLEGAL_INDEX;
    return c && !c->vals.empty() ? number<T>(c->vals[0]) : 0;
}
template <class T> static void* array(void* p, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    if (!c) return nullptr;
    c->buf.resize(c->vals.size() * sizeof(T) + 1);
    T* a = (T*)c->buf.data();
    for (size_t i = 0; i < c->vals.size(); i++) a[i] = number<T>(c->vals[i]);
    return a;
}

extern "C" {

void usiInit() {}
void usiCleanup() {}

void usiRelease(void* p)
{
    Kind k;
    {
        std::lock_guard<std::mutex> g(lock_);
        auto i = live.find(p);
        if (i == live.end() || i->second >= kEnv) return;
        k = i->second;
        live.erase(i);
    }
    switch (k)
    {
    case kCont: unlend((Cont*)p); delete (Cont*)p; break;
    case kList: delete (List*)p; break;
    case kBulk: delete (Bulk*)p; break;
    case kMatrix: delete (Matrix*)p; break;
    case kModel: delete (Model*)p; break;
    case kEntity: delete (Entity*)p; break;
    default: delete (Mgr*)p; break;
    }
}

void* usiStringCreateW(const char16_t* s, St* st) { return newStr16(s ? s : u""); }
void usiStringFree(void* p, St* st)
{
    if (p && as<UStr>(p, kString, st)) { drop(p); delete (UStr*)p; }
}
void* usiStringCStrW(void* p, St* st)
{
    UStr* s = as<UStr>(p, kString, st);
    return s ? s->begin : nullptr;
}

void* usiCreateContainer(St* st) { return newCont(eStringUsi, nullptr); }
uint32_t usiContainerSize(void* p, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    return !c ? 0 : c->type == eInstanceUsi ? c->insts.size() : c->vals.size();
}
void usiContainerResize(void* p, uint32_t size, St* st)
{
    if (Cont* c = as<Cont>(p, kCont, st)) c->vals.resize(size);
}
int usiContainerGetType(void* p, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    return c ? c->type : eNoTypeUsi;
}
void usiContainerChangeType(void* p, int type, St* st)
{
    if (Cont* c = as<Cont>(p, kCont, st)) changeType(c, type);
}
void* usiContainerGetStringByIndex(void* p, uint32_t index, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    if (!c) return nullptr;
    if (index >= c->vals.size())
    {
        *st = eUSI_CONTAINER_ILLEGAL_INDEX;
        return nullptr;
    }
    c->lent.resize(c->vals.size());
    if (!c->lent[index]) c->lent[index] = newStr(c->vals[index]);
    return c->lent[index];
}
void usiContainerSetStringByIndex(void* p, uint32_t index, void* s, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    if (c && index >= c->vals.size()) *st = eUSI_CONTAINER_ILLEGAL_INDEX;
    else if (c && is(s, kString)) { unlend(c); c->vals[index] = text(s, st); }
}
void* usiContainerGetScalarString(void* p, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    if (c && c->vals.empty()) *st = eUSI_CONTAINER_ILLEGAL_INDEX;
    return c && !c->vals.empty() ? newStr(c->vals[0]) : nullptr;
}
void usiContainerSetScalarString(void* p, void* s, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    if (c && is(s, kString)) { unlend(c); c->type = eStringUsi; c->vals = {text(s, st)}; }
}
#define NUMBERS(X) X(Int8, int8_t) X(Int16, int16_t) X(Int32, int32_t) X(Int64, int64_t) X(UInt8, uint8_t) \
    X(UInt16, uint16_t) X(UInt32, uint32_t) X(UInt64, uint64_t) X(Float32, float) X(Float64, double)
#define ACCESS(N, T) T usiContainerGetScalar##N(void* p, St* st) { return scalar<T>(p, st); } \
    void* usiContainerGetArray##N(void* p, St* st) { return array<T>(p, st); }
NUMBERS(ACCESS)
void* usiContainerGetInstList(void* p, St* st)
{
    Cont* c = as<Cont>(p, kCont, st);
    if (c && c->type != eInstanceUsi) *st = eUSI_CONTAINER_NOT_CORRECT_DATATYPE;
    return c && c->type == eInstanceUsi ? hand(new List{c->insts}, kList) : nullptr;
}

uint32_t usiInstListSize(void* p, St* st)
{
    List* l = as<List>(p, kList, st);
    return l ? l->insts.size() : 0;
}
void* usiInstListGetAt(void* p, uint32_t index, St* st)
{
    List* l = as<List>(p, kList, st);
    if (l && index >= l->insts.size()) *st = eUSI_INSTLIST_ILLEGAL_INDEX;
    return l && index < l->insts.size() ? l->insts[index] : nullptr;
}

void* usiNodeGetInstList(void* node, void* path, St* st)
{
    Found f;
    return firstInst(node, path, st, f) ? hand(new List{f.insts}, kList) : nullptr;
}
void* usiNodeGetInstance(void* node, void* path, St* st)
{
    Found f;
    return firstInst(node, path, st, f);
}
void* usiNodeGetValue(void* node, void* path, St* st)
{
    Found f;
    Store* s = find(node, path, st, f);
    if (!s) return nullptr;
    Cont* c = newCont(f.values ? f.type : eInstanceUsi, s->env);
    c->vals = f.vals;
    c->insts = f.insts;
    return c;
}
void* usiNodeGetScalarString(void* node, void* path, St* st)
{
    Found f;
    if (!find(node, path, st, f)) return nullptr;
    if (f.vals.empty()) *st = eUSI_PATH_INVALID;
    return f.vals.empty() ? nullptr : newStr(f.vals[0]);
}
static void set(void* node, void* name, int type, const std::string& value, St* st)
{
    Inst* x = as<Inst>(node, kInst, st);
    std::string n = text(name, st);
    if (!x || !is(name, kString)) return;
    if (!x->attr(n)) x->attrs.push_back({n, type, {}, {}});
    *x->attr(n) = {n, type, {value}, {}};
}
void usiNodeSetScalarString(void* node, void* name, void* value, St* st)
{
    if (is(value, kString)) set(node, name, eStringUsi, text(value, st), st);
    else *st = eUSI_INVALID_OBJECT;
}
void usiNodeSetScalarInt32(void* node, void* name, int32_t value, St* st) { set(node, name, eInt32Usi, std::to_string(value), st); }

void* usiInstanceGetStore(void* p, St* st)
{
    Inst* x = as<Inst>(p, kInst, st);
    return x ? x->store : nullptr;
}
void* usiInstanceGetBulk(void* p, void* name, St* st)
{
    Inst* x = as<Inst>(p, kInst, st);
    std::string n = text(name, st);
    if (!x) return nullptr;
    Attr* a = x->attr(n);
    for (Attr& prop : x->props)
        if (!a && prop.name == n) a = &prop;
    if (!a || a->type == eInstanceUsi)
    {
        *st = eUSI_INSTANCE_ATTRIBUTE_DOES_NOT_EXIST;
        return nullptr;
    }
    return newBulk(*a, x->store->env);
}
void* usiInstanceGetInstanceAttributes(void* p, St* st)
{
    Inst* x = as<Inst>(p, kInst, st);
    if (!x) return nullptr;
    std::vector<std::string> n;
    for (Attr& a : x->props) n.push_back(a.name);
    return names(n);
}
void* usiInstanceGetTypedMatrix(void* p, int32_t part, St* st)
{
    Inst* x = as<Inst>(p, kInst, st);
    if (x && part != 1) *st = eUSI_ILLEGAL_PARAMETER_VALUE;
    return x && part == 1 ? hand(new Matrix{x}, kMatrix) : nullptr;
}
void* usiInstanceCreateChild(void* p, void* relation, St* st)
{
    static const std::unordered_map<std::string, std::string> entities = { {"filefilters", "filefilter"}, {"storedefinitions", "store_definition"} };
    Inst* x = as<Inst>(p, kInst, st);
    std::string r = text(relation, st);
    if (!x || !is(relation, kString)) return nullptr;
    if (!entities.count(r))
    {
        *st = eUSI_ILLEGAL_PARAMETER_VALUE;
        return nullptr;
    }
    Inst* child = newInst(x->store, entities.at(r), "");
    child->attrs.push_back({"storetype", eInstanceUsi, {}, {x}});
    if (!x->attr(r)) x->attrs.push_back({r, eInstanceUsi, {}, {}});
    x->attr(r)->targets.push_back(child);
    return child;
}
void usiInstanceDeleteChild(void* p, void* relation, void* child, St* st)
{
    Inst* x = as<Inst>(p, kInst, st);
    Attr* a = x && is(child, kInst) ? x->attr(text(relation, st)) : nullptr;
    if (a && std::count(a->targets.begin(), a->targets.end(), (Inst*)child)) erase((Inst*)child);
    else *st = x ? eUSI_ILLEGAL_PARAMETER_VALUE : eUSI_INVALID_OBJECT;
}
void usiInstanceDeleteInstance(void* p, St* st)
{
    if (Inst* x = as<Inst>(p, kInst, st)) erase(x);
}

// the channel's values: channel -> local_columns -> first localcolumn -> values -> the sequence
void* usiMatrixGetBulk(void* m, void* channel, St* st)
{
    Inst* x = as<Matrix>(m, kMatrix, st) ? as<Inst>(channel, kInst, st) : nullptr;
    if (!x) return nullptr;
    for (const char* relation : {"local_columns", "values"})
    {
        Attr* a = x ? x->attr(relation) : nullptr;
        x = a && a->type == eInstanceUsi && !a->targets.empty() ? a->targets[0] : nullptr;
    }
    Attr* v = x ? x->attr("values") : nullptr;
    if (!v) *st = eUSI_MATRIX_IS_NOT_A_MEASUREMENT;
    return v ? newBulk(*v, x->store->env) : nullptr;
}

int usiBulkGetType(void* p, St* st)
{
    Bulk* b = as<Bulk>(p, kBulk, st);
    return b ? b->type : eNoTypeUsi;
}
uint32_t usiBulkSize(void* p, St* st)
{
    Bulk* b = as<Bulk>(p, kBulk, st);
    return b ? b->vals.size() : 0;
}
uint64_t usiBulkSize64(void* p, St* st) { return usiBulkSize(p, st); }
void usiBulkSetRetrievalType(void* p, int type, St* st)
{
    if (Bulk* b = as<Bulk>(p, kBulk, st)) b->retrieval = type;
}
void* usiBulkGetValues(void* p, St* st)
{
    Bulk* b = as<Bulk>(p, kBulk, st);
    return b ? values(b, 0, b->vals.size(), st) : nullptr;
}
void* usiBulkGetValuesSubset(void* p, uint64_t skip, uint64_t count, St* st)
{
    Bulk* b = as<Bulk>(p, kBulk, st);
    return b ? values(b, skip, count, st) : nullptr;
}

void* usiStoreGetModel(void* p, St* st)
{
    Store* s = as<Store>(p, kStore, st);
    return s ? hand(new Model{s}, kModel) : nullptr;
}
void usiStoreCommitTransaction(void* p, St* st)
{
    Store* s = as<Store>(p, kStore, st);
    if (s && s->path.empty()) *st = eUSI_STORE_IS_READONLY;
    else if (s && !writeFile(s->insts, s->path)) *st = eUSI_TRANSACTION_CANNOT_COMMIT;
}
// the model is derived: an entity's attributes are the names seen on its instances, first seen first
void* usiModelGetEntityOfInstance(void* m, void* p, St* st)
{
    Model* model = as<Model>(m, kModel, st);
    Inst* x = model ? as<Inst>(p, kInst, st) : nullptr;
    if (!x) return nullptr;
    Entity* e = new Entity;
    for (Inst* y : model->store->insts)
        for (Attr& a : y->attrs)
            if (y->entity == x->entity && std::none_of(e->attrs.begin(), e->attrs.end(), [&](const std::pair<std::string, int>& s) { return s.first == a.name; }))
                e->attrs.push_back({a.name, a.type});
    return hand(e, kEntity);
}
void* usiEntityListAttributes(void* p, St* st)
{
    Entity* e = as<Entity>(p, kEntity, st);
    if (!e) return nullptr;
    std::vector<std::string> n;
    for (auto& a : e->attrs) n.push_back(a.first);
    return names(n);
}
int usiEntityGetAttributeType(void* p, void* name, St* st)
{
    Entity* e = as<Entity>(p, kEntity, st);
    std::string n = text(name, st);
    if (!e) return eNoTypeUsi;
    for (auto& a : e->attrs)
        if (a.first == n) return a.second;
    *st = eUSI_ATTRIBUTE_DOES_NOT_EXIST;
    return eNoTypeUsi;
}

void* usiGetEnvironment(uint32_t clientId, void* name, uint32_t profile, St* st) { return hand(new Env{"", nullptr}, kEnv); }
void usiEnvironmentSetParameter(void* p, void* name, void* value, St* st)
{
    Env* env = as<Env>(p, kEnv, st);
    Cont* c = as<Cont>(value, kCont, st);
    if (env && c && text(name, st) == "usiFormatStringTime" && !c->vals.empty()) env->timeFormat = c->vals[0];
    else if (env && c) *st = eUSI_ILLEGAL_PARAMETER_VALUE;
}
void* usiEnvironmentConnectStoreName(void* p, void* name, void* reserved, St* st)
{
    Env* env = as<Env>(p, kEnv, st);
    if (env && text(name, st) == "ni.usi.config.datastore") return config(env, st);
    if (env) *st = eUSI_ENVIRONMENT_UNKNOWN_STORENAME;
    return nullptr;
}
void* usiEnvironmentConnectFile(void* p, void* file, void* type, uint32_t mode, void* model, void* reserved, St* st)
{
    Env* env = as<Env>(p, kEnv, st);
    return env ? connect(env, text(file, st), text(type, st), st) : nullptr;
}
void* usiEnvironmentConnectParameter(void* p, void* name, void* type, void* parameter, void* reserved, St* st)
{
    Env* env = as<Env>(p, kEnv, st);
    pugi::xml_document d;
    d.load_string(("<p>" + text(parameter, st) + "</p>").c_str());
    return env ? connect(env, d.child("p").child_value("filename"), text(type, st), st) : nullptr;
}
void* usiEnvironmentGetDataPluginMgr(void* p, St* st)
{
    Env* env = as<Env>(p, kEnv, st);
    return env ? hand(new Mgr{env}, kMgr) : nullptr;
}

// writes the named storetypes with their file filters into target
void usiDataPluginMgrExportDataPlugins(void* m, void* target, void* pluginNames, uint32_t encrypt, uint32_t adjust, St* st)
{
    Mgr* mgr = as<Mgr>(m, kMgr, st);
    Cont* n = as<Cont>(pluginNames, kCont, st);
    std::string file = text(target, st);
    Store* c = mgr && n && is(target, kString) ? config(mgr->env, st) : nullptr;
    if (!c) return;
    std::vector<Inst> out;
    for (const std::string& name : n->vals)
    {
        Inst* plugin = storetype(c, name);
        if (!plugin)
        {
            *st = eUSI_ILLEGAL_PARAMETER_VALUE;
            return;
        }
        out.push_back(*plugin);
        Inst& copy = out.back();
        if (encrypt && text(&copy, "type") == "VBS") copy.attr("type")->vals = {"VBCrypt"};
        Attr* param = copy.attr("easypluginparam");
        pugi::xml_document d;
        if (adjust && param && !param->vals.empty() && d.load_string(param->vals[0].c_str()))
        {
            pugi::xml_node time = d.document_element().find_child([](pugi::xml_node e) { return strcmp(strchr(e.name(), ':') ? strchr(e.name(), ':') + 1 : e.name(), "lastexporttime") == 0; });
            (time ? time : d.document_element().append_child("lastexporttime")).text() = (long long)std::time(nullptr);
            std::ostringstream xml;
            d.save(xml, "", pugi::format_raw | pugi::format_no_declaration);
            param->vals[0] = xml.str();
        }
        if (Attr* filters = plugin->attr("filefilters"))
            for (Inst* filter : filters->targets) out.push_back(*filter);
    }
    std::vector<Inst*> written;
    for (Inst& x : out) written.push_back(&x);
    if (!writeFile(written, file)) *st = eUSI_ILLEGAL_PARAMETER_VALUE;
}

}
