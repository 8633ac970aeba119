// Stand-in for the EvnoTec4Unity engine, a CAD system that can't be had here. It exports the C calls
// that the wrapper imports and works on Wavefront OBJ/MTL files, the one format it knows: no CAD
// repair, tree simplification or decimation. There is no licence or update server: no licence is
// ever valid, and every licence, activation and licence server call refuses.
#include <algorithm>
#include <array>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <map>
#include <set>
#include <sstream>
#include <string>
#include <vector>
#include <sys/stat.h>
#include <unistd.h>

namespace {

const char* VERSION = "1.0.0";
const char* DOWNLOAD_URL = "https://www.evnotec.example/download";
const char* DOCUMENTATION_URL = "https://docs.evnotec.example/EvnoTec4Unity";
const char* WEBSITE_URL = "https://www.evnotec.example";

enum Kind { ROOT, INSTANCE, PART, SHAPE, TESSELLATION, MATERIAL };
const char* KIND_NAMES[] = { "assembly", "instance", "part", "shape", "tessellation", "material" };

struct Mesh
{
    std::vector<double> vertices, normals, uvs;
    std::vector<int> triangles, materials, startTri, triCount;
    bool freed = false;
};

struct Entity
{
    Kind kind;
    std::string name;
    std::vector<int> children;
    int link = 0;           // a part's shape, a shape's tessellation
    int lodCount = 0;       // entries of a LOD group
    int lodNumber = -1;     // index of a LOD
    double threshold = 0;
    Mesh mesh;              // a tessellation's
    bool defined = false;   // a material given by a material library
    double color[4] = { 1, 1, 1, 1 };
    std::string texture;    // base name of a material's map_Kd
    bool textureCopied = false;
};

std::map<int, Entity> entities;
int nextId = 1, root = 0, batchRefused = 0;
std::string lastError, logFile, resourcesFolder, status = "idle";
double progress = 0;

struct
{
    double scale = 1, mapUV3dSize = 0;
    int orient = 0, treeProcess = 0, support32BytesIndex = 0, useMergeFinalAssemblies = 0, lodsMode = 0;
    std::vector<int> lodQuality;
    std::vector<double> lodThresholds;
} settings;

std::string serverHost;
int serverPort = 0;

struct Token { int id; const char* name; bool mandatory; };
const Token TOKENS[] = { { 1, "Import", true }, { 2, "Tessellation", true }, { 3, "LOD", false }, { 4, "Decimation", false } };
std::set<int> wantedTokens;

void log(const std::string& line)
{
    if (logFile.empty())
        return;
    std::ofstream(logFile, std::ios::app) << line << "\n";
}

int fail(const std::string& message)
{
    lastError = message;
    log("error: " + message);
    return -1;
}

char* copy(const std::string& s)
{
    return strdup(s.c_str());
}

char* failString(const std::string& message)
{
    fail(message);
    return nullptr;
}

template <class T> T* copy(const std::vector<T>& v)
{
    T* r = (T*)malloc(sizeof(T) * (v.empty() ? 1 : v.size()));
    if (!v.empty())
        memcpy(r, v.data(), sizeof(T) * v.size());
    return r;
}

int add(Kind kind, const std::string& name)
{
    Entity& e = entities[nextId];
    e.kind = kind;
    e.name = name;
    return nextId++;
}

Entity* get(int id, Kind kind)
{
    auto it = entities.find(id);
    if (it == entities.end() || it->second.kind != kind)
    {
        fail(std::string("no ") + KIND_NAMES[kind] + " with id " + std::to_string(id));
        return nullptr;
    }
    return &it->second;
}

//! the root, an instance or a part
Entity* node(int id)
{
    auto it = entities.find(id);
    if (it == entities.end() || it->second.kind > PART)
    {
        fail("no scene node with id " + std::to_string(id));
        return nullptr;
    }
    return &it->second;
}

//! the last node of a path whose every node is a child of the one before it
Entity* pathEnd(const int* path, int size)
{
    if (size <= 0)
    {
        fail("empty scene path");
        return nullptr;
    }
    Entity* e = nullptr;
    for (int i = 0; i < size; i++)
    {
        if (e && std::find(e->children.begin(), e->children.end(), path[i]) == e->children.end())
        {
            fail("scene path: " + std::to_string(path[i]) + " is not a child of " + std::to_string(path[i - 1]));
            return nullptr;
        }
        if (!(e = node(path[i])))
            return nullptr;
    }
    return e;
}

std::string trim(const std::string& s)
{
    size_t b = s.find_first_not_of(" \t\r"), e = s.find_last_not_of(" \t\r");
    return b == std::string::npos ? "" : s.substr(b, e - b + 1);
}

std::string folderOf(const std::string& path)
{
    size_t slash = path.find_last_of('/');
    return slash == std::string::npos ? "" : path.substr(0, slash + 1);
}

std::string stem(const std::string& path)
{
    std::string name = path.substr(folderOf(path).size());
    return name.substr(0, name.find_last_of('.'));
}

bool copyFile(const std::string& from, const std::string& to)
{
    std::ifstream in(from, std::ios::binary);
    std::ofstream out(to, std::ios::binary);
    if (!in || !out)
        return false;
    out << in.rdbuf();
    return (bool)out;
}

//! reads a material library: newmtl, Kd, d, Tr and map_Kd, whose image is copied to the resources' tmp folder
void readMaterials(const std::string& path, std::map<std::string, int>& named)
{
    std::ifstream in(path);
    if (!in)
    {
        log("error: cannot open material library " + path);
        return;
    }
    Entity* m = nullptr;
    std::string line, key;
    while (std::getline(in, line))
    {
        std::istringstream words(line);
        if (!(words >> key))
            continue;
        if (key == "newmtl")
        {
            std::string name = trim(line.substr(line.find(key) + key.size()));
            named[name] = add(MATERIAL, name);
            m = &entities[named[name]];
            m->defined = true;
        }
        else if (!m)
            continue;
        else if (key == "Kd")
            words >> m->color[0] >> m->color[1] >> m->color[2];
        else if (key == "d")
            words >> m->color[3];
        else if (key == "Tr" && words >> m->color[3])
            m->color[3] = 1 - m->color[3];
        else if (key == "map_Kd")
        {
            std::string image;
            while (words >> image) {}
            m->texture = stem(image);
            if (!resourcesFolder.empty())
            {
                mkdir((resourcesFolder + "/tmp").c_str(), 0755);
                m->textureCopied = copyFile(folderOf(path) + image, resourcesFolder + "/tmp/" + m->texture + ".jpg");
            }
        }
    }
}

struct Face { int material; std::vector<std::array<int, 3>> corners; };
struct Object { std::string name; std::vector<Face> faces; };

//! one vertex per distinct corner, the triangles grouped by material in the order they are first used
Mesh tessellate(const Object& object, const std::vector<double>& v, const std::vector<double>& vt, const std::vector<double>& vn)
{
    Mesh mesh;
    std::map<std::array<int, 3>, int> index;
    bool hasUVs = false, hasNormals = false;
    for (const Face& f : object.faces)
    {
        for (const auto& c : f.corners)
        {
            if (index.count(c))
                continue;
            index[c] = (int)index.size();
            for (int k = 0; k < 3; k++)
            {
                mesh.vertices.push_back(v[c[0] * 3 + k]);
                mesh.normals.push_back(c[2] < 0 ? 0 : vn[c[2] * 3 + k]);
            }
            for (int k = 0; k < 2; k++)
                mesh.uvs.push_back(c[1] < 0 ? 0 : vt[c[1] * 2 + k]);
            hasUVs |= c[1] >= 0;
            hasNormals |= c[2] >= 0;
        }
        if (std::find(mesh.materials.begin(), mesh.materials.end(), f.material) == mesh.materials.end())
            mesh.materials.push_back(f.material);
    }
    if (!hasUVs)
        mesh.uvs.clear();
    if (!hasNormals)
        mesh.normals.clear();
    for (int material : mesh.materials)
    {
        mesh.startTri.push_back((int)mesh.triangles.size() / 3);
        for (const Face& f : object.faces)
        {
            for (size_t i = 1; f.material == material && i + 1 < f.corners.size(); i++)
            {
                mesh.triangles.push_back(index[f.corners[0]]);
                mesh.triangles.push_back(index[f.corners[i]]);
                mesh.triangles.push_back(index[f.corners[i + 1]]);
            }
        }
        mesh.triCount.push_back((int)mesh.triangles.size() / 3 - mesh.startTri.back());
    }
    if (mesh.materials.size() == 1 && mesh.materials[0] == 0)
        mesh.materials.clear(), mesh.startTri.clear(), mesh.triCount.clear();
    return mesh;
}

//! an object's instance under the root, a LOD group when the settings ask for one, leading to its part
void addObject(const Object& object, Mesh mesh)
{
    int part = add(PART, object.name), shape = add(SHAPE, object.name), tessellation = add(TESSELLATION, object.name);
    entities[part].link = shape;
    entities[shape].link = tessellation;
    entities[tessellation].mesh = std::move(mesh);
    int instance = add(INSTANCE, object.name);
    entities[root].children.push_back(instance);
    if (settings.lodsMode == 0 || settings.lodThresholds.empty())
    {
        entities[instance].children.push_back(part);
        return;
    }
    entities[instance].lodCount = (int)settings.lodThresholds.size();
    for (int i = 0; i < entities[instance].lodCount; i++)
    {
        int lod = add(INSTANCE, "LOD" + std::to_string(i));
        entities[lod].lodNumber = i;
        entities[lod].threshold = settings.lodThresholds[i];
        entities[lod].children.push_back(part);
        entities[instance].children.push_back(lod);
    }
}

//! a 0-based index from an OBJ index (1-based, or negative from the end), -1 when it is out of range
int resolve(const std::string& s, size_t count)
{
    long n = strtol(s.c_str(), nullptr, 10);
    long i = n < 0 ? (long)count + n : n - 1;
    return i >= 0 && i < (long)count ? (int)i : -1;
}

int importObj(const std::string& path)
{
    std::ifstream in(path, std::ios::binary);
    if (!in)
        return fail("cannot open file " + path);
    std::string text((std::istreambuf_iterator<char>(in)), std::istreambuf_iterator<char>());
    std::istringstream lines(text);
    std::vector<double> v, vt, vn;
    std::vector<Object> objects;
    std::map<std::string, int> materials;
    int material = 0, lineNumber = 0;
    size_t read = 0;
    std::string line, key;
    while (std::getline(lines, line))
    {
        lineNumber++;
        read += line.size() + 1;
        progress = std::min(1.0, (double)read / text.size());
        std::istringstream words(line);
        if (!(words >> key))
            continue;
        std::string rest = trim(line.substr(line.find(key) + key.size()));
        double x = 0, y = 0, z = 0;
        if (key == "v" || key == "vn")
        {
            std::vector<double>& list = key == "v" ? v : vn;
            words >> x >> y >> z;
            list.insert(list.end(), { x, y, z });
        }
        else if (key == "vt")
        {
            words >> x >> y;
            vt.insert(vt.end(), { x, y });
        }
        else if (key == "o" || key == "g")
            objects.push_back({ rest.empty() ? stem(path) : rest, {} });
        else if (key == "mtllib")
            readMaterials(folderOf(path) + rest, materials);
        else if (key == "usemtl")
        {
            if (!materials.count(rest))
                materials[rest] = add(MATERIAL, rest);
            material = materials[rest];
        }
        else if (key == "f")
        {
            if (objects.empty())
                objects.push_back({ stem(path), {} });
            Face face = { material, {} };
            std::string corner;
            while (words >> corner)
            {
                std::array<int, 3> c = { -1, -1, -1 };
                std::istringstream parts(corner);
                std::string part;
                const std::vector<double>* lists[] = { &v, &vt, &vn };
                for (int k = 0; k < 3 && std::getline(parts, part, '/'); k++)
                {
                    if (part.empty() && k > 0)
                        continue;
                    if ((c[k] = resolve(part, lists[k]->size() / (k == 1 ? 2 : 3))) < 0)
                        return fail(path + ":" + std::to_string(lineNumber) + ": face index " + part + " out of range");
                }
                face.corners.push_back(c);
            }
            objects.back().faces.push_back(face);
        }
    }
    for (const Object& object : objects)
    {
        if (!object.faces.empty())
            addObject(object, tessellate(object, v, vt, vn));
    }
    progress = 1;
    return 0;
}

int refuseFile(const char* filePath, const char* what)
{
    if (access(filePath, R_OK) != 0)
        return fail(std::string("file not found: ") + filePath);
    return fail(std::string("the ") + what + " in " + filePath + " is not valid: no licence can be installed");
}

std::string noLicense(int index) { return "no licence at index " + std::to_string(index); }

const Token* token(int id)
{
    for (const Token& t : TOKENS)
    {
        if (t.id == id)
            return &t;
    }
    fail("unknown token " + std::to_string(id));
    return nullptr;
}

}

extern "C" {

void EvnoTec4Unity_setLogFile(const char* filePath) { logFile = filePath ? filePath : ""; }

void EvnoTec4Unity_setResourcesFolder(const char* filePath) { resourcesFolder = filePath ? filePath : ""; }

char* EvnoTec4Unity_getLastError() { return lastError.empty() ? nullptr : copy(lastError); }

void EvnoTec4Unity_releaseString(char* str) { free(str); }
void EvnoTec4Unity_releaseIntArray(int* arr) { free(arr); }
void EvnoTec4Unity_releaseIntPtrArray(int** arr) { free(arr); }
void EvnoTec4Unity_releaseDoubleArray(double* arr) { free(arr); }
void EvnoTec4Unity_releaseDoublePtrArray(double** arr) { free(arr); }

int EvnoTec4Unity_clearScene()
{
    entities.clear();
    lastError.clear();
    root = add(ROOT, "Root");
    return 0;
}

int EvnoTec4Unity_initialize(int batch, int editor)
{
    if (batch)
    {
        batchRefused = 1;
        return fail("batch mode needs a licence that allows it, and no valid licence is installed");
    }
    return EvnoTec4Unity_clearScene();
}

int EvnoTec4Unity_batchMode() { return batchRefused; }

char* EvnoTec4Unity_getVersion() { return copy(VERSION); }

void EvnoTec4Unity_configure(double scale, int orient, double mapUV3dSize, int treeProcess, int support32BytesIndex,
    int useMergeFinalAssemblies, int lodsMode, int nbLOD, const int* lodQuality, const double* lodThresholds)
{
    settings.scale = scale;
    settings.orient = orient;
    settings.mapUV3dSize = mapUV3dSize;
    settings.treeProcess = treeProcess;
    settings.support32BytesIndex = support32BytesIndex;
    settings.useMergeFinalAssemblies = useMergeFinalAssemblies;
    settings.lodsMode = lodsMode;
    settings.lodQuality.assign(lodQuality, lodQuality + nbLOD);
    settings.lodThresholds.assign(lodThresholds, lodThresholds + nbLOD);
}

int EvnoTec4Unity_importFile(const char* filePath, intptr_t* assemblyId)
{
    std::string path = filePath ? filePath : "";
    *assemblyId = 0;
    if (!root)
        return fail("the engine is not initialized: cannot import " + path);
    log("import: " + path);
    std::string extension = path.substr(path.find_last_of('.') == std::string::npos ? path.size() : path.find_last_of('.'));
    for (char& c : extension)
        c = (char)tolower(c);
    if (extension != ".obj")
        return fail("cannot import " + path + ": only Wavefront OBJ files (.obj) are known");
    status = path.substr(folderOf(path).size());
    progress = 0;
    int ret = importObj(path);
    status = ret == 0 ? "done" : "failed";
    *assemblyId = root;
    return ret;
}

double EvnoTec4Unity_getProgress() { return progress; }

char* EvnoTec4Unity_GetImportStatus() { return copy(status); }

int EvnoTec4Unity_getSceneRoot() { return root; }

int EvnoTec4Unity_getSceneNodeType(int sceneNode)
{
    Entity* e = node(sceneNode);
    return !e ? -1 : e->kind == ROOT ? 2 : e->kind == INSTANCE ? 1 : 0;
}

int EvnoTec4Unity_getAssemblableType(int assemblable)
{
    Entity* e = node(assemblable);
    return !e ? -1 : e->kind == INSTANCE ? 1 : 0;
}

int EvnoTec4Unity_getComponentType(int component)
{
    Entity* e = node(component);
    if (e && e->kind == INSTANCE)
        return fail("node " + std::to_string(component) + " is an instance, not a component");
    return !e ? -1 : e->kind == ROOT ? 1 : 0;
}

int EvnoTec4Unity_getChildrenCount(const int* scenePath, int scenePathSize)
{
    Entity* e = pathEnd(scenePath, scenePathSize);
    return e ? (int)e->children.size() : -1;
}

int EvnoTec4Unity_getChildren(const int* scenePath, int scenePathSize, int** childrenSizes, int*** children)
{
    *childrenSizes = nullptr;
    *children = nullptr;
    Entity* e = pathEnd(scenePath, scenePathSize);
    if (!e || e->children.empty())
        return 0;
    int count = (int)e->children.size();
    *childrenSizes = (int*)malloc(sizeof(int) * count);
    *children = (int**)malloc(sizeof(int*) * count);
    for (int i = 0; i < count; i++)
    {
        (*childrenSizes)[i] = scenePathSize + 1;
        (*children)[i] = (int*)malloc(sizeof(int) * (scenePathSize + 1));
        memcpy((*children)[i], scenePath, sizeof(int) * scenePathSize);
        (*children)[i][scenePathSize] = e->children[i];
    }
    return count;
}

char* EvnoTec4Unity_getNodeName(int node)
{
    Entity* e = ::node(node);
    return e ? copy(e->name) : nullptr;
}

char* EvnoTec4Unity_getProperty(int entity, const char* propertyName)
{
    Entity* e = node(entity);
    if (e && strcmp(propertyName, "Name") != 0)
        return failString(std::string("node ") + std::to_string(entity) + " has no property " + propertyName);
    return e ? copy(e->name) : nullptr;
}

int EvnoTec4Unity_getLocalMatrix(int node, double* matrix)
{
    if (!::node(node))
        return -1;
    for (int i = 0; i < 16; i++)
        matrix[i] = i % 5 == 0 ? 1 : 0;
    return 0;
}

int EvnoTec4Unity_isHidden(const int* scenePath, int scenePathSize)
{
    return pathEnd(scenePath, scenePathSize) ? 0 : -1;
}

int EvnoTec4Unity_getOccurrenceMaterial(const int* scenePath, int scenePathSize)
{
    return pathEnd(scenePath, scenePathSize) ? 0 : -1;
}

void EvnoTec4Unity_removeSymmetryMatrices(int component) { node(component); }

int EvnoTec4Unity_isLodGroup(int nodeId, int* count)
{
    Entity* e = node(nodeId);
    *count = e ? e->lodCount : 0;
    return *count > 0;
}

int EvnoTec4Unity_getLODNumber(int nodeId, double* threshold)
{
    Entity* e = node(nodeId);
    *threshold = e ? e->threshold : 0;
    return e ? e->lodNumber : -1;
}

int EvnoTec4Unity_getPartActiveShape(int part)
{
    Entity* e = get(part, PART);
    return e ? e->link : 0;
}

int EvnoTec4Unity_getTessellatedShapeTessellation(unsigned tessShape)
{
    Entity* e = get((int)tessShape, SHAPE);
    return e ? e->link : 0;
}

int EvnoTec4Unity_getTessellation(unsigned tessellation, double** vtxCoordinates, unsigned* nbVertices, int** triangles,
    unsigned* nbTriangles, double** normals, unsigned* nbNormals, double** tangents, unsigned* nbTangents, unsigned* nbUVs,
    int** channels, double*** texCoords, int** nbTexCoords, int* nbMaterials, int** materials, int** materialStartTri,
    int** materialTriCount)
{
    *vtxCoordinates = *normals = *tangents = nullptr;
    *triangles = *channels = *nbTexCoords = *materials = *materialStartTri = *materialTriCount = nullptr;
    *texCoords = nullptr;
    *nbVertices = *nbTriangles = *nbNormals = *nbTangents = *nbUVs = 0;
    *nbMaterials = 0;
    Entity* e = get((int)tessellation, TESSELLATION);
    if (!e)
        return -1;
    const Mesh& m = e->mesh;
    if (m.freed)
        return fail("tessellation " + std::to_string(tessellation) + " was freed after its part was used");
    *nbVertices = (unsigned)m.vertices.size() / 3;
    *vtxCoordinates = copy(m.vertices);
    *nbTriangles = (unsigned)m.triangles.size() / 3;
    *triangles = copy(m.triangles);
    if (!m.normals.empty())
    {
        *nbNormals = *nbVertices;
        *normals = copy(m.normals);
    }
    if (!m.uvs.empty())
    {
        *nbUVs = 1;
        *channels = copy(std::vector<int> { 0 });
        *nbTexCoords = copy(std::vector<int> { (int)*nbVertices });
        *texCoords = copy(std::vector<double*> { copy(m.uvs) });
    }
    if (!m.materials.empty())
    {
        *nbMaterials = (int)m.materials.size();
        *materials = copy(m.materials);
        *materialStartTri = copy(m.startTri);
        *materialTriCount = copy(m.triCount);
    }
    return 0;
}

void EvnoTec4Unity_afterPartUsed(int part)
{
    Entity* e = get(part, PART);
    if (e)
    {
        Mesh& mesh = entities[entities[e->link].link].mesh;
        mesh = Mesh();
        mesh.freed = true;
    }
}

void EvnoTec4Unity_deletePart(int part)
{
    Entity* e = get(part, PART);
    if (!e)
        return;
    entities.erase(entities[e->link].link);
    entities.erase(e->link);
    entities.erase(part);
    for (auto& it : entities)
    {
        std::vector<int>& c = it.second.children;
        c.erase(std::remove(c.begin(), c.end(), part), c.end());
    }
}

char* EvnoTec4Unity_getMaterialName(int materialId)
{
    Entity* m = get(materialId, MATERIAL);
    return m ? copy(m->name) : nullptr;
}

int EvnoTec4Unity_getMaterialType(int materialId)
{
    Entity* m = get(materialId, MATERIAL);
    return !m || !m->defined ? -1 : m->texture.empty() ? 2 : 3;
}

int EvnoTec4Unity_getColorInfo(int materialId, double* color)
{
    Entity* m = get(materialId, MATERIAL);
    if (!m)
        return -1;
    memcpy(color, m->color, sizeof(m->color));
    return 0;
}

int EvnoTec4Unity_getTextureInfo(int materialId, char** name, intptr_t* channel, double* offset, double* tilling)
{
    *name = nullptr;
    *channel = 0;
    Entity* m = get(materialId, MATERIAL);
    if (!m)
        return -1;
    if (!m->textureCopied)
        return fail("material " + m->name + " has no texture that could be copied to " + resourcesFolder + "/tmp");
    *name = copy(m->texture);
    offset[0] = offset[1] = 0;
    tilling[0] = tilling[1] = 1;
    return 0;
}

// Licence: there is none, and no key, file, setting or date makes one.

int EvnoTec4Unity_checkLicense() { return fail("no valid licence is installed"); }

char* EvnoTec4Unity_getCurrentLicenseVersion() { return failString("no licence is installed"); }
char* EvnoTec4Unity_getCurrentLicenseStartDate() { return failString("no licence is installed"); }
char* EvnoTec4Unity_getCurrentLicenseEndDate() { return failString("no licence is installed"); }
char* EvnoTec4Unity_getCurrentLicenseCompany() { return failString("no licence is installed"); }
char* EvnoTec4Unity_getCurrentLicenseName() { return failString("no licence is installed"); }
char* EvnoTec4Unity_getCurrentLicenseEmail() { return failString("no licence is installed"); }

int EvnoTec4Unity_isFloatingLicense() { return 1; }

char* EvnoTec4Unity_getHostID()
{
    char host[256] = {};
    if (gethostname(host, sizeof(host) - 1) != 0)
        return failString("cannot read the host name");
    return copy(host);
}

int EvnoTec4Unity_generateActivationCode(const char* filePath)
{
    char* host = EvnoTec4Unity_getHostID();
    std::ofstream out(filePath);
    out << "EvnoTec4Unity activation request\nhost: " << (host ? host : "") << "\nversion: " << VERSION << "\n";
    free(host);
    return out ? 0 : fail(std::string("cannot write the activation request ") + filePath);
}

int EvnoTec4Unity_installActivationCode(const char* filePath) { return refuseFile(filePath, "activation code"); }

int EvnoTec4Unity_installLicense(const char* filePath) { return refuseFile(filePath, "licence"); }

int EvnoTec4Unity_generateDeactivationCode(const char* filePath) { return fail("no licence is installed to deactivate"); }

int EvnoTec4Unity_configureLicenseServer(const char* host, int port)
{
    if (!host || !*host)
        return fail("the licence server needs a host name");
    if (port < 1 || port > 65535)
        return fail("licence server port " + std::to_string(port) + " is not from 1 to 65535");
    serverHost = host;
    serverPort = port;
    return 0;
}

int EvnoTec4Unity_getLicenseServer(char** host, int* port)
{
    *host = serverHost.empty() ? failString("no licence server is configured") : copy(serverHost);
    *port = serverPort;
    return *host ? 0 : -1;
}

int EvnoTec4Unity_retrieveAvailableLicenses(const char* login, const char* password)
{
    if (serverHost.empty())
        return fail("no licence server is configured");
    return fail("the licence server " + serverHost + ":" + std::to_string(serverPort) + " turned down the login " + login);
}

int EvnoTec4Unity_getAvailableLicensesCount() { return 0; }

char* EvnoTec4Unity_getLicenseProduct(int index) { return failString(noLicense(index)); }
char* EvnoTec4Unity_getLicenseValidity(int index) { return failString(noLicense(index)); }
int EvnoTec4Unity_getLicenseCount(int index) { return fail(noLicense(index)); }
int EvnoTec4Unity_getLicenseInUse(int index) { return fail(noLicense(index)); }
int EvnoTec4Unity_getLicenseOnMachine(int index) { return fail(noLicense(index)) + 1; }
int EvnoTec4Unity_requestLicense(const char* login, const char* password, int index) { return fail(noLicense(index)); }
int EvnoTec4Unity_releaseLicense(const char* login, const char* password, int index) { return fail(noLicense(index)); }

// Tokens: 0 answers yes, as the wrapper reads them.

int EvnoTec4Unity_getTokens(int** tokenList, int* nbTokens)
{
    std::vector<int> ids;
    for (const Token& t : TOKENS)
        ids.push_back(t.id);
    *tokenList = copy(ids);
    *nbTokens = (int)ids.size();
    return 0;
}

char* EvnoTec4Unity_getTokenName(int id)
{
    const Token* t = token(id);
    return t ? copy(t->name) : nullptr;
}

int EvnoTec4Unity_isMandatoryToken(int id)
{
    const Token* t = token(id);
    return !t ? -1 : t->mandatory ? 0 : 1;
}

int EvnoTec4Unity_isTokenRequired(int id)
{
    const Token* t = token(id);
    return !t ? -1 : t->mandatory || wantedTokens.count(id) ? 0 : 1;
}

int EvnoTec4Unity_isTokenValid(int id)
{
    const Token* t = token(id);
    return t ? fail(std::string("token ") + t->name + " is not valid: no licence is installed") : -1;
}

int EvnoTec4Unity_addWantedToken(int id)
{
    if (!token(id))
        return -1;
    wantedTokens.insert(id);
    return 0;
}

int EvnoTec4Unity_removeWantedToken(int id)
{
    if (!token(id))
        return -1;
    wantedTokens.erase(id);
    return 0;
}

int EvnoTec4Unity_releaseToken(int id)
{
    const Token* t = token(id);
    return t ? fail(std::string("token ") + t->name + " is not held") : -1;
}

// Updates and links: there is no update server, so no newer version is ever found.

int EvnoTec4Unity_chekcForUpdate(char** version, char** link)
{
    *version = copy(VERSION);
    *link = copy(DOWNLOAD_URL);
    return 0;
}

char* EvnoTec4Unity_getProductDocumentationURL() { return copy(DOCUMENTATION_URL); }

char* EvnoTec4Unity_getEvnoTecWebsiteURL() { return copy(WEBSITE_URL); }

}
