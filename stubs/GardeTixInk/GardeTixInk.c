/*
 * Stand-in for the native ink library GardeTixInk: only the entry points that Notes3Writer calls.
 * A document holds pages; a page has a width, a height and one ink; an ink holds strokes; a stroke
 * has a scale, a colour, a thickness, a maximum pressure and points. A document is written as
 * plain text, a line a page and a line a stroke:
 *   page <width> <height>
 *   stroke <scale x> <scale y> <alpha> <red> <green> <blue> <thickness> <max pressure> <x> <y> <time> <pressure> ...
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { short x, y, t, p; } Point;
typedef struct {
	double scaleX, scaleY, thickness;
	int alpha, red, green, blue;
	float maxPressure;
	int count, capacity;
	Point *points;
} Stroke;
typedef struct { int count, capacity; Stroke *strokes; } Ink;
typedef struct { double width, height; Ink ink; int references; } Page;
typedef struct { int count, capacity; Page **pages; } Document;
typedef struct { int length, capacity; char *data; } Buffer;

/* Makes room for one more item in a growing array. */
static void *grow(void *items, int count, int *capacity, size_t size)
{
	if (count < *capacity)
		return items;
	*capacity = *capacity ? *capacity * 2 : 8;
	return realloc(items, *capacity * size);
}

static void append(Buffer *buffer, const char *format, ...)
{
	va_list arguments;
	va_start(arguments, format);
	int needed = vsnprintf(NULL, 0, format, arguments);
	va_end(arguments);
	while (buffer->length + needed + 1 > buffer->capacity) {
		buffer->capacity = buffer->capacity ? buffer->capacity * 2 : 256;
		buffer->data = realloc(buffer->data, buffer->capacity);
	}
	va_start(arguments, format);
	vsnprintf(buffer->data + buffer->length, needed + 1, format, arguments);
	va_end(arguments);
	buffer->length += needed;
}

/* The shortest text that reads back as the same number. */
static void appendNumber(Buffer *buffer, double value)
{
	char text[40];
	for (int precision = 6; precision <= 17; precision++) {
		snprintf(text, sizeof text, "%.*g", precision, value);
		if (strtod(text, NULL) == value)
			break;
	}
	append(buffer, " %s", text);
}

/* inkDocument */
Document *voCreateInkDocument(void) { return calloc(1, sizeof(Document)); }

static void releasePage(Page *page)
{
	if (page == NULL || --page->references > 0)
		return;
	for (int i = 0; i < page->ink.count; i++)
		free(page->ink.strokes[i].points);
	free(page->ink.strokes);
	free(page);
}

void voInkDocumentAddPage(Document *document, Page *page)
{
	document->pages = grow(document->pages, document->count, &document->capacity, sizeof(Page *));
	document->pages[document->count++] = page;
	page->references++;
}

Page *voInkDocumentGetPage(Document *document, int i)
{
	return document != NULL && i >= 0 && i < document->count ? document->pages[i] : NULL;
}

void voInkDocumentDestroy(Document *document)
{
	if (document == NULL)
		return;
	for (int i = 0; i < document->count; i++)
		releasePage(document->pages[i]);
	free(document->pages);
	free(document);
}

void voInkDocumentWrite(Document *document, Buffer *writer)
{
	for (int i = 0; i < document->count; i++) {
		Page *page = document->pages[i];
		append(writer, "page");
		appendNumber(writer, page->width);
		appendNumber(writer, page->height);
		append(writer, "\n");
		for (int s = 0; s < page->ink.count; s++) {
			Stroke *stroke = &page->ink.strokes[s];
			append(writer, "stroke");
			appendNumber(writer, stroke->scaleX);
			appendNumber(writer, stroke->scaleY);
			append(writer, " %d %d %d %d", stroke->alpha, stroke->red, stroke->green, stroke->blue);
			appendNumber(writer, stroke->thickness);
			appendNumber(writer, stroke->maxPressure);
			for (int p = 0; p < stroke->count; p++) {
				Point *point = &stroke->points[p];
				append(writer, " %d %d %d %d", point->x, point->y, point->t, point->p);
			}
			append(writer, "\n");
		}
	}
}

/* inkPage */
Page *voCreateInkPage(double width, double height)
{
	Page *page = calloc(1, sizeof(Page));
	page->width = width;
	page->height = height;
	page->references = 1;
	return page;
}

Ink *voInkPageGetInk(Page *page) { return page != NULL ? &page->ink : NULL; }

void voInkPageDestroy(Page *page) { releasePage(page); }

/* inkStroke */
Stroke *voCreateInkStroke(void) { return calloc(1, sizeof(Stroke)); }

void voInkStrokeSetScale(Stroke *stroke, double sx, double sy)
{
	stroke->scaleX = sx;
	stroke->scaleY = sy;
}

void voInkStrokeSetColor(Stroke *stroke, int alpha, int red, int green, int blue)
{
	stroke->alpha = alpha;
	stroke->red = red;
	stroke->green = green;
	stroke->blue = blue;
}

void voInkStrokeSetThickness(Stroke *stroke, double thickness) { stroke->thickness = thickness; }

void voInkStrokeSetMaxPressure(Stroke *stroke, float maxPressure) { stroke->maxPressure = maxPressure; }

void voInkStrokeAddPoint(Stroke *stroke, short x, short y, short t, short p)
{
	stroke->points = grow(stroke->points, stroke->count, &stroke->capacity, sizeof(Point));
	stroke->points[stroke->count++] = (Point){ x, y, t, p };
}

void voInkStrokeClear(Stroke *stroke) { stroke->count = 0; }

void voInkStrokeDestroy(Stroke *stroke)
{
	if (stroke == NULL)
		return;
	free(stroke->points);
	free(stroke);
}

/* ink: the stroke is copied, so the caller may clear and reuse it */
void voInkAddStroke(Ink *ink, Stroke *stroke)
{
	ink->strokes = grow(ink->strokes, ink->count, &ink->capacity, sizeof(Stroke));
	Stroke *copy = &ink->strokes[ink->count++];
	*copy = *stroke;
	copy->capacity = stroke->count;
	copy->points = malloc(stroke->count * sizeof(Point) + 1);
	memcpy(copy->points, stroke->points, stroke->count * sizeof(Point));
}

/* reader: keeps its own copy of the bytes, ended by a NUL for parsing; a writer is the same buffer */
Buffer *voCreateReader(const char *data, int length)
{
	Buffer *reader = calloc(1, sizeof(Buffer));
	reader->data = malloc(length + 1);
	memcpy(reader->data, data, length);
	reader->data[length] = '\0';
	reader->length = reader->capacity = length;
	return reader;
}

void voReaderDestroy(Buffer *reader)
{
	if (reader == NULL)
		return;
	free(reader->data);
	free(reader);
}

/* Rebuilds the pages and strokes; reading stops at the first line it cannot parse. */
void voInkDocumentRead(Document *document, Buffer *reader)
{
	Page *page = NULL;
	for (char *line = reader->data, *next; *line != '\0'; line = next) {
		char *end = strchr(line, '\n');
		next = end != NULL ? end + 1 : line + strlen(line);
		double width, height;
		int used;
		if (sscanf(line, "page %lf %lf", &width, &height) == 2) {
			page = voCreateInkPage(width, height);
			voInkDocumentAddPage(document, page);
			page->references--;
			continue;
		}
		Stroke stroke = { 0 };
		if (page == NULL || sscanf(line, "stroke %lf %lf %d %d %d %d %lf %f%n", &stroke.scaleX, &stroke.scaleY,
				&stroke.alpha, &stroke.red, &stroke.green, &stroke.blue, &stroke.thickness, &stroke.maxPressure, &used) != 8)
			return;
		short x, y, t, p;
		for (char *points = line + used; points < next && sscanf(points, " %hd %hd %hd %hd%n", &x, &y, &t, &p, &used) == 4; points += used)
			voInkStrokeAddPoint(&stroke, x, y, t, p);
		voInkAddStroke(&page->ink, &stroke);
		free(stroke.points);
	}
}

/* writer */
Buffer *voCreateWriter(void) { return calloc(1, sizeof(Buffer)); }

char *voWriterGetBufferData(Buffer *writer) { return writer->data; }

int voWriterGetBufferLength(Buffer *writer) { return writer->length; }

void voWriterClear(Buffer *writer) { writer->length = 0; }

void voWriterDestroy(Buffer *writer) { voReaderDestroy(writer); }
